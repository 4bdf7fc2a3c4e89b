/*
 * Starts the Xamarin.Forms app by loading its XAML and showing a new MainWindow as the first page;
 * lifecycle hooks do nothing.
 */
using Xamarin.Forms;

namespace ZALNERO.Forgot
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
