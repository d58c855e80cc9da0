/*
 * Contracts for a core that starts, stops and raises onConnect with a UrlInfo, for modules loaded
 * with that core, and for responders that return a status code.
 */
namespace Velbezo
{
    public delegate void ConnectEventHandler(UrlInfo info);

    public interface ICore
    {
        event ConnectEventHandler onConnect;
        void Start();
        void Stop();
    }

    public interface IModule
    {
        void Load(ICore core);
    }

    public interface IResponse
    {
        int Request(UrlInfo info);
    }
}
