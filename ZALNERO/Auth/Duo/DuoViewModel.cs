/*
 * Runs the Duo method screen: Push starts a push view model for the selected device and completes
 * with its result, and Cancel stops any push in progress and completes as cancelled.
 */
using Xamarin.Forms;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Duo
{
    /// <summary>
    /// The Duo method screen: Push hands the selected device to a push view model and completes
    /// with its result; Cancel completes as cancelled.
    /// </summary>
    public class DuoViewModel : DuoViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            CancelCommand = new Command(() =>
            {
                // After this cancel, the push's tick returns without raising its own
                // EntryComplete.
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            DuoPushButtonCommand = new Command(() =>
            {
                PerformAnimation = true;
                DuoPushViewModelBase.Device = SelectedDevice;
                DuoPushViewModel push = new DuoPushViewModel();
                // Kept so that Cancel can reach this push.
                Push = push;
                push.EntryComplete += (s, e) =>
                {
                    PerformAnimation = false;
                    AuthenticationResult = push.AuthenticationResult;
                    OnOKButtonClick();
                };
                // Settings and callback go in before the user because the push runs only once
                // settings, callback and user are all set.
                push.ApplyPluginSettings(_pluginSettings, _callback);
                push.User = _user;
            });
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            UserMessage = error;
        }
    }
}
