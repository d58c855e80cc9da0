/*
 * Final summary page. Its first button calls Next("ok") and its second calls Next("cancel"), which
 * close the wizard with DialogResult true or false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller.Nav
{
    /// <summary>
    /// IniWiz_Welcome.xaml の相互作用ロジック
    /// </summary>
    public partial class IniWiz_Welcome : Page
    {
        public IniWiz_Welcome()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            InitialWiz.Instance.Next("ok");
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            InitialWiz.Instance.Next("cancel");
        }
    }
}
