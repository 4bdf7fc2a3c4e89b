/*
 * Builds the main window's XAML content and binds the home tab to a new HomeTabViewModel.
 */
using System.Windows;
using ZALNERO.Offline.Enrollment.ViewModel.Tabs;

namespace ZALNERO.Offline.Enrollment.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            HomeTab.DataContext = new HomeTabViewModel();
        }
    }
}
