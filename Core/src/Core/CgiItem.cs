/*
 * Holds one entry of the configuration's CGI list: an extension, a program, an argument string and
 * an indication value, all as strings.
 */
using System.Xml.Serialization;

namespace Velbezo
{
    public class CgiItem
    {
        public string ext { get; set; }
        public string program { get; set; }
        public string arg { get; set; }
        public string indication { get; set; }
    }
}
