/*
 * Holds one entry of the XML configuration's accept list: a MIME type, an extension, a handler
 * name and a program, all as strings.
 */
using System.Xml.Serialization;

namespace Velbezo
{
    public class AcceptItem
    {
        public string mimetype { get; set; }
        public string ext { get; set; }
        public string handler { get; set; }
        public string program { get; set; }
    }
}
