/*
 * Proxy settings for a folder: whether it is enabled, plus the target host, port and folder.
 */
using System.Xml.Serialization;

namespace Velbezo
{
    public class ProxyData
    {
        public bool enable { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public string folder { get; set; }
    }
}
