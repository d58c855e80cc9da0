/*
 * Wizard page where the user picks the root folder. The select button stores a Folder in the
 * wizard's shared Data, and the next button moves on only once that Folder exists.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller.Nav
{
    /// <summary>
    /// IniWiz_Folder.xaml の相互作用ロジック
    /// </summary>
    public partial class IniWiz_Folder : Page
    {
        public IniWiz_Folder()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Without a chosen folder the click is ignored. The host page later reads
            // Data.folder.path, so this check keeps that value non-null.
            if (InitialWiz.Instance.Data.folder == null)
            {
                return;
            }
            InitialWiz.Instance.Next("page_folder");
        }

        private void Button_Click_Select(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            // Cancelling the dialog keeps any earlier selection in both the text box and Data.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            
            folderPath.Text = dlg.SelectedPath;
            Folder folder = new Folder
            {
                path = dlg.SelectedPath,
                froot = true,
                fread = true,
                fattr = true,
                enable = true
            };
            InitialWiz.Instance.Data.folder = folder;
        }
    }
}
