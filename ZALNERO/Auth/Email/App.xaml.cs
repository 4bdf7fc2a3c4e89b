/*
 * Loads the app's XAML-declared components, then shows a new MainWindow as the root page; the
 * lifecycle hooks do nothing.
 */
using Xamarin.Forms;

namespace ZALNERO.Auth.Email
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new MainWindow();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
