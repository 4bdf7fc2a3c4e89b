/*
 * Starts the Xamarin.Forms application with compiled XAML and shows a new MainWindow as its first
 * page; the start, sleep and resume hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace ZALNERO.Auth.PingMe
{
    public partial class App : Application
    {		
        public App()
        {
            InitializeComponent();						
            // Set after InitializeComponent, so the page can use the application's XAML resources.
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
