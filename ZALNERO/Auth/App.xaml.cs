using Xamarin.Forms;

namespace ZALNERO.Auth
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // Start at the user name page; AppUAP opens on the authentication prompt instead.
            MainPage = new UserNamePage();
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
