using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.ComponentModel;

using System.IO;
using Velbezo;

namespace Controller
{
    public class TreeViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// These properties raise no PropertyChanged, so the view refreshes by resetting the
        /// TreeView ItemsSource.
        /// </summary>
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }
        public List<TreeViewModel> Children { get; set; }

        public TreeViewModel()
        {
            Children = new List<TreeViewModel>();
        }
    }

    public class FolderModel : TreeViewModel
    {
        public Folder folder { get; set; }
        public DirectoryInfo di;
        public void SetDirectoryInfo(string realpath)
        {
            di = new DirectoryInfo(realpath);
        }

        /// <summary>
        /// realpath must already be a key in folders, or the indexer throws. Unlike SetDI, a denied
        /// directory listing here is not caught.
        /// </summary>
        public void SetRootDI(string realpath, Dictionary<string, Folder> folders)
        {
            this.folder = folders[realpath];
            di = new DirectoryInfo(realpath);

            DirectoryInfo[] children = di.GetDirectories();
            FolderModel f;
            foreach (DirectoryInfo d in children)
            {
                f = new FolderModel();
                f.SetDI(d.FullName, folders);
                this.Children.Add(f);
            }
        }

        /// <summary>
        /// This builds the whole subtree eagerly and recursively. folder stays null for directories
        /// with no entry of their own. An unreadable directory becomes a leaf.
        /// </summary>
        public void SetDI(string realpath, Dictionary<string, Folder> folders)
        {
            Folder fo = null;
            folders.TryGetValue(realpath, out fo);
            this.folder = fo;
            di = new DirectoryInfo(realpath);

            DirectoryInfo[] children;
            try { children = di.GetDirectories(); }
            catch (UnauthorizedAccessException) { children = new DirectoryInfo[0]; }
            FolderModel f;
            foreach (DirectoryInfo d in children)
            {
                f = new FolderModel();
                f.SetDI(d.FullName, folders);
                this.Children.Add(f);
            }
        }

        /// <summary>
        /// name and path need di to be set first.
        /// </summary>
        public String name { get { return di.Name; } }
        public String path { get { return di.FullName; } }
    }

    /// <summary>
    /// The flags map to the attribute strings "disable", "showdir", "root", "execute", "script",
    /// "write", "read" and "webdav" in PathView.Load and Save. port and proxy are never null after
    /// construction.
    /// </summary>
    public class Folder
    {
        public bool enable { get; set; }
        public Port port { get; set; }
        public Port proxy { get; set; }

        public string path { get; set; }
        public string password { get; set; }

        public bool fattr { get; set; }
        public bool fdisable { get; set; }
        public bool fshowdir { get; set; }
        public bool froot { get; set; }
        public bool fexecute { get; set; }
        public bool fscript { get; set; }
        public bool fwrite { get; set; }
        public bool fread { get; set; }
        public bool fwebdav { get; set; }

        public Folder()
        {
            port = new Port();
            proxy = new Port();
        }

        public static List<Folder> list = new List<Folder>();
    }

    public class Port
    {
        public bool enable { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public string folder { get; set; }
    }

    public class Document
    {
        public static View.PathView pathview;
        public static void Load()
        {
        }

        public static void Save(List<Folder> list)
        {
              pathview.Save();
        }

        public static List<Port> hostlist {get;set;}
    }
}
