using System;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Auth.CP
{
    /// <summary>
    /// View model of the logon screen's authentication prompt. A one-second timer completes the
    /// entry once the user has passed the policy, and cancels it when the user is idle.
    /// </summary>
    public class UserAuthPromptViewModel : UserAuthPromptViewModelBase
    {
        private DispatcherTimer timer;

        protected override void CreateCommandButtons()
        {
            CancelCommand = new CancelButtonCommand(this);
            NextCommand = new NextCommand(this);
            AuthenticateMethodSelected = new AuthenticateMethodSelectedCommand(this);
            PreviousCmd = new PreviousCmd(this);
            NextCmd = new NextCmd(this);

            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, e) =>
            {
                if (!OnTimerTick())
                {
                    StopInactivityTimer();
                }
                else if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    StopInactivityTimer();
                    OnCancelButtonClick();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Stops the timer while a method's window or the server has the user's attention.
        /// </summary>
        public void StopInactivityTimer()
        {
            timer.Stop();
        }

        public void StartInactivityTimer()
        {
            timer.Start();
        }

        protected override void OnButtonStateChange()
        {
        }
    }
}
