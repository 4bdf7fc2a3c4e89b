using System;
using Xamarin.Forms;

namespace ZALNERO.Auth.Duo
{
    /// <summary>
    /// Push approval: a one-second timer sends one push to the selected device once the settings
    /// and the user are in place.
    /// </summary>
    public class DuoPushViewModel : DuoPushViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            PushCancelButtonCommand = new Command(() =>
            {
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () => OnTimerTick(Device));
        }

        protected override void OnButtonStateChange()
        {
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            UserMessage = error;
        }
    }
}
