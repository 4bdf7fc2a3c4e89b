/*
 * Drives the FUS configuration dialog's OK and Cancel commands and a one-second DispatcherTimer,
 * all created in CreateCommandButtons. Each tick asks WinAPI.OnForcerActivityTimerTick, given the
 * plugin settings, whether to continue. On false, the tick handler runs the base OK handling,
 * records Cancelled as the result and stops the timer. Dispose and DisableForcedActivityTimer need
 * CreateCommandButtons to have run first.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.CredentialProvider;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Configuration.CP
{
    internal class FUSConfigurationViewModel : ConfigurationViewModelBase, IDisposable
    {
        /// <summary>
        /// Null until CreateCommandButtons creates it.
        /// </summary>
        private DispatcherTimer forceActivityTimer;

        public FUSConfiguration UIWindow { get; set; }

        public void Dispose()
        {
            DisableForcedActivityTimer();
        }

        protected override void OnButtonStateChange()
        {
            ((OKCommand)base.OKCommand).ChangeCanExecute();
        }

        /// <summary>
        /// Auth failures show the message alone, with null becoming empty text; other errors get a
        /// server-unavailable prefix.
        /// </summary>
        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            if (AuthFailedError)
            {
                MessageBox.Show(error ?? "");
                return;
            }
            MessageBox.Show("Unable to configure. Server may be unavailable.\n " + error);
        }

        protected override void CreateCommandButtons()
        {
            forceActivityTimer = new DispatcherTimer();
            forceActivityTimer.Tick += delegate
            {
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    base.OnOKButtonClick();
                    // Assigned after OnOKButtonClick, so Cancelled replaces any result that call
                    // leaves.
                    base.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                    forceActivityTimer.Stop();
                }
            };
            forceActivityTimer.Interval = TimeSpan.FromSeconds(1.0);
            forceActivityTimer.Start();
            base.OKCommand = new OKCommand(this);
            base.CancelCommand = new CancelCommand(this);
        }

        /// <summary>
        /// The IsEnabled check makes repeated calls harmless once the timer exists.
        /// </summary>
        public void DisableForcedActivityTimer()
        {
            if (forceActivityTimer.IsEnabled)
            {
                forceActivityTimer.Stop();
            }
        }
    }
}
