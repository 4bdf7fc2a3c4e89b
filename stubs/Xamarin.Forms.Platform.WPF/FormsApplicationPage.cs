// Stand-in for Xamarin.Forms.Platform.WPF (not served by any registry): the host window of a
// Xamarin.Forms application, here a plain WPF window.
using System.Windows;

namespace Xamarin.Forms.Platform.WPF
{
    public class FormsApplicationPage : Window
    {
    }
}
