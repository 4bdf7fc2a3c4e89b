using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Interfaces;
using ZALNERO.Auth.Configuration;

namespace ZALNERO.Auth.Configuration
{
    public partial class App : Application
    {
        /// <summary>
        /// Loads the markup from App.xaml first, then opens the administrator sign-in page as the
        /// first page shown.
        /// </summary>
        public App()
        {
            InitializeComponent();

            MainPage = new ZALNERO.Auth.Configuration.Adminlogin();
            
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
