/*
 * Loads the app's XAML, shows a MainWindow as its first page, and leaves the start, sleep and
 * resume hooks empty.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.OTP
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
