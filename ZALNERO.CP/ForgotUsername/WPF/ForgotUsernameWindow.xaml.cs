/*
 * WPF window hosting Xamarin.Forms content, opened modally through IWindowViewControl.
 */
using ZALNERO.Interfaces;
using System.Windows;
using System.Windows.Controls;

namespace ZALNERO.ForgotUsername.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Xamarin.Forms.Platform.WPF.FormsApplicationPage, IWindowViewControl
    {
        public MainWindow() => InitializeComponent();

        WVCDialogResult IWindowViewControl.ShowDialog() {
            base.ShowDialog();

            // Returns OK however the window closed; the base dialog result is discarded.
            return WVCDialogResult.OK;
        }
    }
}
