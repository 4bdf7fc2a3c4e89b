using Xamarin.Forms;

namespace ZALNERO.Auth
{
    public partial class AppUAP : Application
    {
        public AppUAP()
        {
            InitializeComponent();
            // Open straight on the authentication prompt; App begins at the user name page.
            MainPage = new UserAuthPrompt();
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
