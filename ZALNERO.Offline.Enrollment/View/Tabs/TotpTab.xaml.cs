/*
 * Code-behind of the TOTP tab; its constructor loads the XAML layout.
 */
namespace ZALNERO.Offline.Enrollment.View.Tabs
{
    public partial class TotpTab
    {
        public TotpTab()
        {
            InitializeComponent();
        }
    }
}
