/*
 * Code-behind of the FIDO tab; its constructor loads the XAML layout.
 */
namespace ZALNERO.Offline.Enrollment.View.Tabs
{
    public partial class FidoTab
    {
        public FidoTab()
        {
            InitializeComponent();
        }
    }
}
