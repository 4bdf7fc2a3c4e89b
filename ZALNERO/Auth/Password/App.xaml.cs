/*
 * Xamarin.Forms application whose constructor loads its XAML resources and shows a MainWindow as
 * the main page; the lifecycle hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.Password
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
