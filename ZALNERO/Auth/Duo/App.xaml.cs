/*
 * Starts a Xamarin.Forms application by loading its XAML-defined resources and then showing a
 * MainWindow as the main page; the lifecycle hooks do nothing.
 */
using ZALNERO.Auth.Duo;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.Duo
{
	public partial class App : Application
	{
		public App ()
		{
			InitializeComponent ();
			MainPage = new MainWindow ();
		}

		protected override void OnStart ()
		{
		}

		protected override void OnSleep ()
		{
		}

		protected override void OnResume ()
		{
		}
	}
}
