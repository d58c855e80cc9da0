/*
 * Wizard page that collects a host name and a port. It records them, together with the chosen
 * folder's path, as the wizard's host entry and then moves on to the summary page.
 */
using System.Windows;
using System.Windows.Controls;

using DynamicViewModel;

namespace Controller.Nav
{
    /// <summary>
    /// IniWiz_Host.xaml の相互作用ロジック
    /// </summary>
    public partial class IniWiz_Host : Page
    {
        public IniWiz_Host()
        {
            InitializeComponent();
            // The vm field initializer runs before this constructor body, so the DataContext is
            // set to an existing object.
            this.DataContext = vm;
        }

        dynamic vm =new DynamicViewModelBase();
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            InitialWiz.InitData data = InitialWiz.Instance.Data;
            Velbezo.HostInfo host = new Velbezo.HostInfo()
            {
                enable = true,
                host = hostname.Text,
                port = port.Text,
                path = data.folder.path
            };
            data.host = host;
            InitialWiz.Instance.Next("page_host");
        }
    }
}
