/*
 * Wizard page whose two buttons both call Next with "page_file". InitialWiz.Next has no case for
 * that value, so its default branch opens the folder page.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller.Nav
{
    /// <summary>
    /// IniWiz_File.xaml の相互作用ロジック
    /// </summary>
    public partial class IniWiz_File : Page
    {
        public IniWiz_File()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            InitialWiz.Instance.Next("page_file");
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            InitialWiz.Instance.Next("page_file");
        }
    }
}
