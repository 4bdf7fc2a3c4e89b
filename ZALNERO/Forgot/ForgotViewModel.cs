/*
 * Concrete recovery view model; keeps all base behaviour and creates no command buttons.
 */
using ZALNERO.Interfaces;

namespace ZALNERO.Forgot
{
    class ForgotViewModel : ForgotViewModelBase
    {
        protected override void OnButtonStateChange()
        {
        }

        protected override void CreateCommandButtons()
        {
        }
    }
}
