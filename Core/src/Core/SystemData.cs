/*
 * The root of the XML configuration file: lists of folders, host bindings, accept, ignore and CGI
 * entries, and default names. All lists start empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Velbezo
{
    public class SystemData
    {
        public List<Folder> FolderList = new List<Folder>();
        public List<HostInfo> HostList = new List<HostInfo>();
        public List<AcceptItem> AcceptList = new List<AcceptItem>();
        public List<IgnoreItem> IgnoreList = new List<IgnoreItem>();
        public List<CgiItem> CgiList = new List<CgiItem>();
        public List<string> DefaultList = new List<string>();
    }
}
