/*
 * Starts the Xamarin.Forms application by loading its XAML-declared resources and showing a new
 * MainWindow as the main page; the start, sleep and resume hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.Pictograph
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
