/*
 * Keeps a map from folder path to Folder settings, plus a list of root FolderModel nodes shown in
 * a tree view. Roots come from a folder dialog, from AddRootFolder, or from Load, which turns
 * Velbezo.Folder entries and their attribute strings into boolean flags; Save turns the map back
 * into that form. Selecting a node picks the map entry whose path is the longest prefix of the
 * node's path, handing out an unsaved copy for subfolders without their own entry. The submit
 * button stores that copy in the map. Root paths are also kept in the static hosts list, which
 * Reset and deletion keep in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Controller.View
{
    /// <summary>
    /// PathView.xaml の相互作用ロジック
    /// </summary>
    public partial class PathView : System.Windows.Controls.UserControl
    {
        public Guid objid = Guid.NewGuid();
        /// <summary>
        /// Static, so every PathView instance shares one list, and each constructor call replaces
        /// it with a new empty list.
        /// </summary>
        public static ArrayList hosts { get; set; }
        public PathView()
        {
            InitializeComponent();
            hosts = new ArrayList();
            rootFolder = new List<FolderModel>();
           

        }
        /// <summary>
        /// Lookups in getLastFolderCopy and deletion compare paths case-insensitively, but Load
        /// adds with Add, which throws on an exact duplicate path.
        /// </summary>
        public Dictionary<string, Folder> folders = new Dictionary<string, Folder>();

        public List<FolderModel> rootFolder { get; set; }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (this.currentFolder == null) return;
            // Stores the edited settings under the node's own path, so a copy made for a subfolder
            // becomes its own entry and later selections return it directly.
            folders[currentFolder.path] = this.currentFolder.folder;

            // Clearing ItemsSource first makes the tree rebuild, since the same list instance is
            // assigned again.
            treeview.ItemsSource = null;
            treeview.ItemsSource = rootFolder;
        }

       

        private void buttonAdd_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog fb = new FolderBrowserDialog();
            if (fb.ShowDialog() != DialogResult.OK)
                return;
            FolderModel root = new FolderModel();
            root.SetDirectoryInfo(fb.SelectedPath);
            Folder folder = new Folder()
            {
                path = root.path,
                fattr=true,
                froot=true,
                fread=true,
            };
            // Registered before SetRootDI is called, so the map passed to it already holds the new
            // root.
            folders[root.path] = folder;
            rootFolder.Add(root);
            root.SetRootDI(fb.SelectedPath,folders);

            treeview.ItemsSource = null;
            treeview.ItemsSource = rootFolder;
            hosts.Add(root.path);

        }

        //外部サービスなどから、直接FolderListを取った場合はこっち
        public void AddRootFolder(Folder f)
        {
            FolderModel root = new FolderModel();
            root.SetDirectoryInfo(f.path);
            folders[root.path] = f;
            rootFolder.Add(root);
            root.SetRootDI(f.path, folders);

            treeview.ItemsSource = null;
            treeview.ItemsSource = rootFolder;
            hosts.Add(root.path);
        }

        public void Reset()
        {
            folders.Clear();
            rootFolder.Clear();
            hosts.Clear();
            treeview.ItemsSource = null;
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.currentFolder == null) return;
            if (this.rootFolder.Remove(this.currentFolder))
            {
                // Example: a root C:\Data gives c:\data\, so C:\Data\Sub is removed but
                // C:\Database is not; the root's own key is removed below.
                string under = this.currentFolder.path.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string key in folders.Keys.Where(x => x.ToLower().StartsWith(under)).ToList())
                    folders.Remove(key);
                hosts.Remove(this.currentFolder.path);
            }
            // Runs for non-root nodes too; then only that entry goes, and the next selection falls
            // back to the nearest ancestor's settings.
            folders.Remove(this.currentFolder.path);

            treeview.ItemsSource = null;
            treeview.ItemsSource = rootFolder;
        }

        private void treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var oldf = e.OldValue as FolderModel;
            // Only the node's reference is cleared; any map entry with the same path is kept.
            if (oldf != null && oldf.folder.fattr == false && oldf.folder.proxy.enable == false)
            {
                //属性もプロキシも使ってない場合はフォルダノードから新規下部設定をテンプレート別生成させるために消してしまう。
                oldf.folder = null;
            }
            var newf = e.NewValue as FolderModel;

            if (newf == null)
            {
                this.currentFolder = null;
                return;
            }
            this.currentFolder = newf;
            // Returns the map entry for the node's own path, or a fresh copy inherited from the
            // nearest ancestor entry that is not in the map yet.
            var lastf = getLastFolderCopy(newf);

            currentFolder.folder = lastf;

            // Both panels are bound to the same object, so edits in either change the settings
            // that submit stores.
            folderattr.DataContext = lastf;
            proxysetting.DataContext = lastf;
        }

        private void buttonDetail_Click(object sender, RoutedEventArgs e)
        {
            if (this.currentFolder == null) return;
            // Quotes the path so a path with spaces reaches explorer as one argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + this.currentFolder.path + "\"");
        }

        private FolderModel currentFolder = null;

        public void Load(List<Velbezo.Folder> folderlist)
        {
            // Reset clears the old collections and the tree; new dictionary and list instances
            // then replace them, while hosts is only cleared.
            Reset();

            folders = new Dictionary<string, Folder>();
            rootFolder = new List<FolderModel>();

            foreach (var f0 in folderlist)
            {
                // Paths missing on disk are dropped, so a later Save leaves them out.
                if (!Directory.Exists(f0.path))
                    continue;
                var folder = new Folder();
                folder.path = f0.path;
                folder.proxy.enable = f0.proxy.enable;
                folder.proxy.host = f0.proxy.host;
                folder.proxy.port = f0.proxy.port;
                folder.proxy.folder = f0.proxy.folder;
                folder.password = f0.password;
                // fattr only records whether any attribute string was present; Save writes no
                // string for it.
                folder.fattr = !(f0.attr.Count() == 0); 
                folder.fdisable = f0.attr.Contains("disable");
                folder.fshowdir = f0.attr.Contains("showdir");
                folder.froot = f0.attr.Contains("root");
                folder.fexecute = f0.attr.Contains("execute");
                folder.fscript = f0.attr.Contains("script");
                folder.fwrite = f0.attr.Contains("write");
                folder.fread = f0.attr.Contains("read");
                folder.fwebdav = f0.attr.Contains("webdav");

                folders.Add(folder.path, folder);

                // Only entries carrying root become top-level nodes; the rest stay in the map for
                // getLastFolderCopy to match.
                if (folder.froot == true)
                {
                    var root = new FolderModel();
                    root.SetDirectoryInfo(folder.path);
                    rootFolder.Add(root);
                    hosts.Add(root.path);
                }
            }
            // SetRootDI runs after the loop so every root receives the complete map.
            foreach (var f in rootFolder)
            {
                f.SetRootDI(f.path, folders);
            }
            treeview.ItemsSource = rootFolder;

        }

        public List<Velbezo.Folder> Save()
        {
            // Entries come out sorted by path, not in load or insertion order, and each one is
            // written with enable set to true.
            var list = new List<Velbezo.Folder>();

            //デバッグ的に当然並び順を入れ替えるほうが見やすい、もしくはchanged判定に並び順を入れて置いたほうがいい？
            //ユーザー的にはリストの順番は極力変えない方がいい可能性がある。
            foreach (var f in folders.OrderBy(x => x.Key))
            {
                var folder = f.Value;

                var f2 = new Velbezo.Folder();
                f2.enable = true;
                f2.path = folder.path;
                f2.proxy.enable = folder.proxy.enable;
                f2.proxy.host = folder.proxy.host;
                f2.proxy.port = folder.proxy.port;
                f2.proxy.folder = folder.proxy.folder;
                f2.password = folder.password;

                // Each true flag adds one attribute string, in a fixed order that matches the
                // strings Load checks for.
                if (folder.fdisable == true)
                    f2.attr.Add("disable");
                if (folder.fshowdir == true)
                    f2.attr.Add("showdir");
                if (folder.froot == true)
                    f2.attr.Add("root");
                if (folder.fexecute == true)
                    f2.attr.Add("execute");
                if (folder.fscript == true)
                    f2.attr.Add("script");
                if (folder.fwrite == true)
                    f2.attr.Add("write");
                if (folder.fread == true)
                    f2.attr.Add("read");
                if (folder.fwebdav == true)
                    f2.attr.Add("webdav");

                list.Add(f2);
            }

            return list;
        }

        public Folder getLastFolderCopy(FolderModel fm)
        {
            //サブディレクトリがpathの場合、サブディレクトリから見て上位のroot folderを見つける
            //includeはrootfolderあまりなのでlinqで実行している。
            var lastfolder = folders.Where(x => (fm.path + Path.DirectorySeparatorChar).ToLower().StartsWith(x.Key.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)).OrderBy(x => x.Key.Length).Last();

            // Example: with keys C:\A and C:\A\B, node C:\A\B\C gives c:\a\b\c\, which both c:\a\
            // and c:\a\b\ prefix; ordering by key length and taking Last picks C:\A\B. Last throws
            // if no key matches.
            var folder = lastfolder.Value;
            // Compared case-sensitively, unlike the prefix search, so a key differing only in case
            // yields a copy.
            if (folder.path == fm.path)
            {
                return folder;
            }

            // The copy takes the proxy host, port and folder, but not proxy.enable, fattr or
            // froot.
            var f = new Folder();
            f.path = fm.path;
            f.fdisable = folder.fdisable;
            f.fexecute = folder.fexecute;
            f.fscript = folder.fscript;
            f.fshowdir = folder.fshowdir;
            f.fread = folder.fread;
            f.fwrite = folder.fwrite;
            f.fwebdav = folder.fwebdav;
            f.password = folder.password;
            f.proxy.host = folder.proxy.host;
            f.proxy.port = folder.proxy.port;
            f.proxy.folder = folder.proxy.folder;

            // The node keeps the copy; only buttonSubmit_Click puts it into the map.
            fm.folder = f;

            return f;
        }

        public void Discard()
        {

        }
    }
}
