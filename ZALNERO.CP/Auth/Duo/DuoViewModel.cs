/*
 * Runs the Duo step. A once-a-second activity check cancels the step when it fails, and the
 * cancel, push, passcode and SMS commands end the window through Finish, which stops that timer,
 * sets the result and calls OnOKButtonClick. Push starts a nested DuoPushViewModel and forwards
 * its result when that child raises EntryComplete. The selected device, number and next SMS code
 * reach the push and SMS views through static base properties, so they must be set before those
 * views are created.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// The Duo window's view model: push, passcode or SMS with the chosen device, each ending the
    /// window with its result.
    /// </summary>
    internal class DuoViewModel : DuoViewModelBase, IDisposable
    {
        private DispatcherTimer forceActivityTimer;

        /// <summary>
        /// The timer exists only after CreateCommandButtons has run; before that, this call throws
        /// on null.
        /// </summary>
        public void Dispose()
        {
            forceActivityTimer.Stop();
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            MessageBox.Show(AuthFailedError ? error : "Unable to authenticate.  Server may be unavailable.\n " + error);
        }

        protected override void CreateCommandButtons()
        {
            forceActivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            forceActivityTimer.Tick += (_, __) =>
            {
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    // Finish stops the timer, so this forced cancel can fire only once.
                    Finish((int)Interfaces.AuthenticationResult.Cancelled);
                }
            };
            forceActivityTimer.Start();

            CancelCommand = new Xamarin.Forms.Command(() =>
            {
                CancelVerify();
                Finish((int)Interfaces.AuthenticationResult.Cancelled);
            });
            DuoPushButtonCommand = new Xamarin.Forms.Command(() =>
            {
                // Stopped here because the push result comes later through EntryComplete, and the
                // activity check must not cancel the step while the push is pending.
                forceActivityTimer.Stop();
                PerformAnimation = true;
                // Set before the child is built, because the child's once-a-second poll reads this
                // static Device.
                DuoPushViewModelBase.Device = SelectedDevice;
                DuoPushViewModel push = new DuoPushViewModel();
                Push = push;
                push.EntryComplete += (s, e) => Finish(push.AuthenticationResult);
                push.ApplyPluginSettings(_pluginSettings, _callback);
                push.User = _user;
            });
            PasscodeButtonCommand = new Xamarin.Forms.Command(() => RunWindow(new Passcode()));
            SmsButtonCommand = new Xamarin.Forms.Command(() =>
            {
                // These statics carry the chosen device's data to the SMS window before it exists.
                SmsViewModelBase.Device = SelectedDevice;
                SmsViewModelBase.Number = Number;
                SmsViewModelBase.SMSNextCode = SmsNextCode;
                // If sending fails, no window opens, and this dialog stays open with its timer
                // still running.
                if (SendAgainCommand.SendSms(_user, _pluginSettings, SelectedDevice))
                {
                    RunWindow(new SMS());
                }
            });
        }

        /// <summary>
        /// Runs the passcode or SMS window for the user and ends with its result.
        /// </summary>
        private void RunWindow(IAuthPlugin window)
        {
            forceActivityTimer.Stop();
            window.Initialize(_pluginSettings, _callback);
            // Finish uses what AuthenticateUser returns, so this window ends only after the
            // passcode or SMS window has given its result.
            Finish(window.AuthenticateUser(_user));
        }

        private void Finish(int result)
        {
            forceActivityTimer.Stop();
            PerformAnimation = false;
            AuthenticationResult = result;
            OnOKButtonClick();
        }
    }

    /// <summary>
    /// Sends one push to the selected device once settings and user are set.
    /// </summary>
    internal class DuoPushViewModel : DuoPushViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            PushCancelButtonCommand = new Xamarin.Forms.Command(() =>
            {
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            // The timer is local, so only a false result from OnTimerTick stops it; cancelling
            // does not.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) =>
            {
                if (!OnTimerTick(Device))
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }

        protected override void OnButtonStateChange()
        {
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            // Errors are shown in the push view's message text instead of a message box.
            UserMessage = error;
        }
    }
}
