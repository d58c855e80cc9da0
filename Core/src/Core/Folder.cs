/*
 * Describes one configured folder (path, password, attributes, proxy) read from the XML
 * configuration. InheritFolder collects the folders that enclose a given path so callers can take
 * the deepest one.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Velbezo
{
    public class Folder
    {
        public bool enable;
        public string name;
        public string path;
        public string alias;
        public string port;
        public string host;
        public string password;
        // 意味のある属性
        public HashSet<string> attr = new HashSet<string>();
        public ProxyData proxy = new ProxyData();

        // rootからそのselfのFolderまで、親のFolderを継承する
        // ある階層での変数名は、子階層より優先される
        // 属性は重複あり、重複元の下位Listが優先
        public static IEnumerable<Folder> InheritFolder(IList<Folder> apps, string path)
        {
            // Matching is case-insensitive on whole directory prefixes: "C:\www\a\" matches
            // "C:\www" but "C:\wwwx\" does not, and the caller's path must end with a separator
            // for the folder itself to match.
            return apps.Where(x => path.ToLower().StartsWith(x.path.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)).OrderBy(x => x.path.Length);
        }
    }
}
