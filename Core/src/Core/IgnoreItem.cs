/*
 * One filename entry of the configuration's ignore list.
 */
using System.Xml.Serialization;

namespace Velbezo
{
    public class IgnoreItem
    {
        public string filename { get; set; }
    }
}
