/*
 * Hosts Xamarin.Forms content in a WPF window that callers can open as a modal dialog.
 */
using ZALNERO.Interfaces;

using Xamarin.Forms.Platform.WPF;

namespace ZALNERO.Auth.Fido.WPF
{
	public partial class MainWindow : FormsApplicationPage, IWindowViewControl
	{
		public MainWindow()
		{
			InitializeComponent();
		}
		WVCDialogResult IWindowViewControl.ShowDialog()
		{
			// Blocks until the window closes; its WPF result is dropped and OK is returned
			// instead.
			base.ShowDialog();
			return WVCDialogResult.OK;
		}
	}
}
