/*
 * Runs the Forgot Username dialog's commands, error messages and two timers on top of the shared
 * view-model base. CreateCommandButtons builds the OK and Cancel commands and starts two
 * one-second dispatcher timers. One reorders the dialog and the logon window once. The other
 * closes the dialog when the user has been idle too long. The timers read the window handles and
 * UIWindow when they tick, not when they are created. Dispose and StopInactivityTimer use the
 * timer created there, so CreateCommandButtons must run first.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.ForgotUsername.CP
{
    public class ForgotUsernameViewModel : ForgotUsernameViewModelBase, IDisposable
    {
        /// <summary>
        /// Idle threshold in whole seconds, 59, compared against input idle time truncated to
        /// seconds.
        /// </summary>
        private const int TIMEOUT_TIME = 60 - 1;
        /// <summary>
        /// Per instance, so each dialog runs the z-order block on its own first tick.
        /// </summary>
        private ulong tickNumber = 0;
        private DispatcherTimer inactivityTimer;

        /// <summary>
        /// MainWindow
        /// </summary>
        public MainWindow UIWindow { get; set; }

        public void Dispose()
        {
            StopInactivityTimer();
        }

        /// <summary>
        /// An authentication failure shows the raw message, or an empty box when it is null; any
        /// other error is prefixed with the server-unavailable text.
        /// </summary>
        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            if (AuthFailedError)
            {
                MessageBox.Show(error ?? "");
                return;
            }
            MessageBox.Show($"Unable to authenticate. Server may be unavailable.\n {error}");
        }

        /// <summary>
        /// Returns false after closing the window once idle time reaches the threshold, which tells
        /// the tick handler to stop the timer. For example, 59,400 ms idle gives 59 by integer
        /// division and closes, while 58,999 ms gives 58 and keeps waiting.
        /// </summary>
        private bool OnInactivityTimerTick()
        {
            if (WinAPI.GetMillisecondsSinceUserInput() / 1000 >= TIMEOUT_TIME)
            {
                var log = new Factory(_pluginSettings).NewLogInstance();

                log.Debug("auto-canceling dialog due to inactivity");
                UIWindow.Close();

                return false;
            }

            return true;
        }

        protected override void CreateCommandButtons()
        {
            OKCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);

            var setZOrderTimer = new DispatcherTimer();
            setZOrderTimer.Tick += (sender, e) =>
            {
                // Counts ticks on this instance; because the timer is stopped at the end of its
                // first tick, the block runs at most once per dialog.
                tickNumber++;
                // once, for once, but not for once and for all
                if (tickNumber <= 1)
                {
                    var log = new Factory().NewLogInstance();

                    // Zero means the host supplied no parent window, and then neither window is
                    // moved.
                    if (LogonUIWindowHandle != 0)
                    {
                        log.Debug($"LogonUIWindowHandle = {LogonUIWindowHandle}");

                        if (UIWindowHandle != 0)
                        {
                            log.Debug($"UIWindowHandle = {UIWindowHandle}");
                            log.Debug($"Setting {UIWindowHandle} to topmost and activating");
                            WinAPI.SetWindowPos((IntPtr)UIWindowHandle, (IntPtr)WinAPI.HWND_TOPMOST, 0, 0, 0, 0, WinAPI.SetWindowPosFlags.SWP_NOMOVE | WinAPI.SetWindowPosFlags.SWP_NOSIZE);
                        }

                        log.Debug($"Setting {LogonUIWindowHandle} to bottom and NOT activating");
                        // The logon window goes to the bottom without activation, so focus stays
                        // with the dialog raised above it.
                        WinAPI.SetWindowPos((IntPtr)LogonUIWindowHandle, (IntPtr)WinAPI.HWND_BOTTOM, 0, 0, 0, 0, WinAPI.SetWindowPosFlags.SWP_NOSIZE | WinAPI.SetWindowPosFlags.SWP_NOMOVE | WinAPI.SetWindowPosFlags.SWP_NOACTIVATE);
                    }
                }
                // Stopping inside the handler makes this a one-shot delay of about one second.
                setZOrderTimer.Stop();
            };
            setZOrderTimer.Interval = TimeSpan.FromSeconds(1);
            setZOrderTimer.Start();

            inactivityTimer = new DispatcherTimer();
            inactivityTimer.Tick += (sender, e) =>
            {
                if (!OnInactivityTimerTick())
                {
                    StopInactivityTimer();
                }
            };
            inactivityTimer.Interval = TimeSpan.FromSeconds(1);
            inactivityTimer.Start();
        }

        /// <summary>
        /// Stops only when running, so calls from both Dispose and the tick handler do not
        /// conflict.
        /// </summary>
        public void StopInactivityTimer()
        {
            if (inactivityTimer.IsEnabled)
            {
                inactivityTimer.Stop();
            }
        }

        public void StartInactivityTimer()
        {
            if (!inactivityTimer.IsEnabled)
            {
                inactivityTimer.Start();
            }
        }

        #region Button Operations

        protected override void OnButtonStateChange()
        {
            ((OKCommand)OKCommand).ChangeCanExecute();
        }
        #endregion
    }
}
