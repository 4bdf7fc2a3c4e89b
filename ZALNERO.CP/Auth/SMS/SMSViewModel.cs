using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Auth.SMS.CP
{
    /// <summary>
    /// The SMS window's view model: sending the code is the non-CP view model's; OK, Send again and
    /// Cancel are this window's commands, and an idle user ends the step.
    /// </summary>
    public class SMSViewModel : ZALNERO.Auth.SMS.SMSViewModel, IDisposable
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
            SendAgainCommand = new SendAgainCommand(this);
        }

        protected override void OnButtonStateChange()
        {
            ((OKCommand)OKCommand).ChangeCanExecute();
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            MessageBox.Show(AuthFailedError ? error : "Unable to authenticate.  Server may be unavailable.\n " + error);
        }
    }
}
