/*
 * Creates the window, makes the static view model its data context, stores four named child
 * controls in the view model's static fields, and calls the view model's MainWindowLoaded once the
 * window has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public static dynamic vm = new ViewModel();

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = vm;
            ViewModel.pathview = this.pathview;
            ViewModel.hostview = this.hostview;
            ViewModel.acceptlist = this.acceptlist;
            ViewModel.ignorelist = this.ignorelist;
            Loaded += MainWindow_Loaded;
        }
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            vm.MainWindowLoaded();
        }
    }
}
