/*
 * Modal wizard window that shows three pages in a frame and moves between them through Next, keyed
 * by the name of the step just finished. Pages reach the window through the static Instance and
 * write their results into Data. The flow runs from the folder page to the host page and then to
 * the summary page, which ends the dialog with a DialogResult that the caller reads along with
 * Data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Controller.Nav
{
    /// <summary>
    /// InitialWiz.xaml の相互作用ロジック
    /// </summary>
    public partial class InitialWiz : Window
    {
        /// <summary>
        /// Assigned in Window_Loaded, so it stays null until the window has loaded.
        /// </summary>
        public static InitialWiz Instance;
        public InitData Data = new InitData();
        public class InitData
        {
            public Folder folder;
            /// <summary>
            /// Starts as a default HostInfo and is replaced when the host page advances.
            /// </summary>
            public Velbezo.HostInfo host = new Velbezo.HostInfo();
        }
        IniWiz_Welcome wizWelcome = new IniWiz_Welcome();
        IniWiz_Folder wizFolder = new IniWiz_Folder();
        IniWiz_Host wizHost = new IniWiz_Host();
        public InitialWiz()
        {
            InitializeComponent();
            // "page_first" has no case of its own and falls to default, which opens the folder
            // page.
            Next("page_first");
        }

        public void Next(string next)
        {
            switch (next)
            {
                case "page_folder":
                    navi.Navigate(wizHost);
                    break;
                case "page_host":
                    navi.Navigate(wizWelcome);
                    // Data.folder is non-null at this point because the folder page advances only
                    // after a folder has been chosen.
                    wizWelcome.wizResult.Text
                        = string.Format("ルートフォルダ：\n{0}\nホスト：\nhttp://{1}:{2}/\n", Data.folder.path, Data.host.host, Data.host.port);
                    break;
                case "ok":
                    this.DialogResult = true;
                    this.Close();
                    break;
                case "cancel":
                    this.DialogResult = false;
                    this.Close();
                    break;
                default:
                    navi.Navigate(wizFolder);
                    break;
            }
        }


        private void Frame_Navigating(object sender, NavigatingCancelEventArgs e)
        {

        }

        private void Frame_NavigationProgress(object sender, System.Windows.Navigation.NavigationProgressEventArgs e)
        {

        }

        private void Frame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            this.Title = (e.Content as Page).Title;
        }

        private void navi_LoadCompleted(object sender, NavigationEventArgs e)
        {

        }

        private void Frame_FragmentNavigation(object sender, FragmentNavigationEventArgs e)
        {

        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            Instance = this;
        }
    }
}
