/*
 * Concrete view model behind the password prompt, adding a once-per-second timer check plus the OK
 * and Cancel commands to PasswordViewModelBase.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Password.CP
{
    internal class PasswordViewModel : PasswordViewModelBase, IDisposable
    {
        /// <summary>
        /// Created and started in CreateCommandButtons; Dispose and DisableForcedActivityTimer
        /// assume it already exists.
        /// </summary>
        private DispatcherTimer forceActivityTimer;

        public void Dispose()
        {
            DisableForcedActivityTimer();
        }

        protected override void ShowErrorToUser(String error)
        {
            MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + error);
        }

        public void DisableForcedActivityTimer()
        {
            if (forceActivityTimer.IsEnabled)
            {
                forceActivityTimer.Stop();
            }
        }

        protected override void CreateCommandButtons()
        {
            forceActivityTimer = new DispatcherTimer();

            // When the tick check returns false, OK is triggered and the result is then
            // overwritten with Error, overriding anything OK set. The timer stops, so this happens
            // once.
            forceActivityTimer.Tick += (sender, e) =>
            {
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    OnOKButtonClick();
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Error;
                    forceActivityTimer.Stop();
                }
            };

            forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
            forceActivityTimer.Start();

            OKCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);
        }

        /// <summary>
        /// Re-evaluates whether OK can run whenever the base class reports a button state change.
        /// </summary>
        protected override void OnButtonStateChange()
        {
            ((OKCommand)OKCommand).ChangeCanExecute();
        }
    }
}
