using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Auth.OTP.CP
{
    /// <summary>
    /// The OTP window's view model: OK checks the code (online, or offline against the stored
    /// seed), Cancel ends the step, and an idle user ends it as cancelled.
    /// </summary>
    public class OTPViewModel : OTPViewModelBase, IDisposable
    {
        private DispatcherTimer forceActivityTimer;

        public void Dispose()
        {
            forceActivityTimer.Stop();
        }

        /// <summary>
        /// Cancel in password recovery ends the recovery as well.
        /// </summary>
        public void DisableForcedActivityTimer()
        {
            if (!string.IsNullOrWhiteSpace(PasswordRecoverid))
            {
                _user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", true);
            }
            Dispose();
        }

        protected override void CreateCommandButtons()
        {
            forceActivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            forceActivityTimer.Tick += (sender, e) =>
            {
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    OnOKButtonClick();
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                    forceActivityTimer.Stop();
                }
            };
            forceActivityTimer.Start();
            OKCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);
        }

        protected override void OnButtonStateChange()
        {
            ((OKCommand)OKCommand).ChangeCanExecute();
        }

        protected override void ShowErrorToUser(string error)
        {
            MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + error);
        }
    }
}
