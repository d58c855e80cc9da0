/*
 * One host binding from the configuration; enabled entries become listener prefixes and map to a
 * root folder by path.
 */
using System.Xml.Serialization;

namespace Velbezo
{
    public class HostInfo
    {
        public bool enable { get; set; }
        public string path { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public string folder { get; set; }
    }
}
