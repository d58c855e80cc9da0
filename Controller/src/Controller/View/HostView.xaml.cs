/*
 * Host list control that keeps its own editable Host objects. It converts from HostInfo on Load
 * and back to new HostInfo objects on Save. The list is static, so every HostView instance shares
 * it, and each new instance or Load replaces it for all of them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Controller.View
{
    /// <summary>
    /// HostView.xaml の相互作用ロジック
    /// </summary>
    public partial class HostView : UserControl
    {
        public HostView()
        {
            InitializeComponent();
            hostlist = new List<Host>();
            listbox.ItemsSource = hostlist;
        }

        public class Host
        {
            public bool enable { get; set; }
            public string host { get; set; }
            public string port { get; set; }
            public string folder { get; set; }
            public string path { get; set; }
        }

        public static List<Host> hostlist
        {
            get;
            set;
        }

        private void listboxHosts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public void Load(List<Velbezo.HostInfo> info)
        {
            // Each HostInfo is copied into a new Host, so edits in the list never change the
            // objects passed in.
            hostlist = new List<Host>();
            foreach (Velbezo.HostInfo x in info)
            {
                Host h = new Host
                {
                    enable = x.enable,
                    host = x.host,
                    port = x.port,
                    folder = x.folder,
                    path = x.path
                };
                hostlist.Add(h);
            }

            listbox.ItemsSource = hostlist;
        }

        public List<Velbezo.HostInfo> Save()
        {
            // Each Host is copied field by field into a new HostInfo, so the caller gets objects
            // detached from the view.
            List<Velbezo.HostInfo> list = new List<Velbezo.HostInfo>();
            foreach (Host h in hostlist)
            {
                Velbezo.HostInfo x = new Velbezo.HostInfo
                {
                    enable = h.enable,
                    host = h.host,
                    port = h.port,
                    folder = h.folder,
                    path = h.path
                };
                list.Add(x);
            }
            return list;
        }

        public void Add(Velbezo.HostInfo h)
        {
            Host x = new Host
            {
                enable = h.enable,
                host = h.host,
                port = h.port,
                folder = h.folder,
                path = h.path
            };
            hostlist.Add(x);
            // List<T> raises no change notifications, and setting ItemsSource to the same
            // reference would not refresh. Clearing it first and then reassigning makes the new
            // row appear.
            listbox.ItemsSource = null;
            listbox.ItemsSource = hostlist;
        }
    }
}
