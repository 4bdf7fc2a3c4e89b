/*
 * Backs the admin login dialog with OK and Cancel commands and two one-second DispatcherTimers,
 * both created in CreateCommandButtons. The inactivity timer polls the system idle time. Once that
 * reaches TIMEOUT_TIME seconds, it logs, runs the base OK handling and stops. A second, local
 * timer fires once: it restacks the dialog window, lowers the logon UI window to the bottom
 * without activating it, then stops. Dispose, StopInactivityTimer and StartInactivityTimer need
 * CreateCommandButtons to have run first.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System.Security;
using ZALNERO.Auth.Configuration.CP;
using ZALNERO.CredentialProvider;

namespace ZALNERO.Auth.Configuration.CP
{
    internal class AdminloginViewModel : ConfigurationViewModelBase, IDisposable
    {
        /// <summary>
        /// Idle limit in whole seconds. The check divides milliseconds by 1000 with integer
        /// division, so 61,999 ms counts as 61 and does not trigger, while 62,000 ms does.
        /// </summary>
        private const int TIMEOUT_TIME = 62;
        /// <summary>
        /// Per instance, so each dialog runs the z-order block on its own first tick.
        /// </summary>
        private ulong tickNumber = 0Ul;
        /// <summary>
        /// Null until CreateCommandButtons creates it.
        /// </summary>
        private DispatcherTimer inactivityTimer;

        public Adminlogin UIWindow { get; set; }

        public void Dispose()
        {
            StopInactivityTimer();
        }

        /// <summary>
        /// An auth failure shows the bare message, with null turned into empty text; any other
        /// error gets a fixed server-unavailable prefix.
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

        protected override void OnButtonStateChange()
        {
            ((AdminOKCommand)base.AdminOKCommand).ChangeCanExecute();
        }

        /// <summary>
        /// Returns false once the inactivity limit has been reached and OK handling has run, which
        /// tells the tick handler to stop the timer; true keeps polling.
        /// </summary>
        private bool OnInactivityTimerTick()
        {
            if (WinAPI.GetMillisecondsSinceUserInput() / 1000u >= TIMEOUT_TIME)
            {
                ILog iLog = new Factory(_pluginSettings).NewLogInstance();
                iLog.Debug("auto-canceling dialog due to inactivity");
                base.OnOKButtonClick();
                return false;
            }
            return true;
        }

        protected override void CreateCommandButtons()
        {
            base.AdminOKCommand = new AdminOKCommand(this);
            base.AdminCancelCommand = new AdminCancelCommand(this);
            inactivityTimer = new DispatcherTimer();
            // The timer stops after the first timeout, so the OK handling runs at most once per
            // start.
            inactivityTimer.Tick += delegate
            {
                if (!OnInactivityTimerTick())
                {
                    StopInactivityTimer();
                }
            };
            inactivityTimer.Interval = TimeSpan.FromSeconds(1.0);
            inactivityTimer.Start();
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += delegate
            {
                tickNumber++;
                // Only the first tick does the window work, and the handler stops this timer at
                // the end of every tick either way.
                if (tickNumber <= 1)
                {
                    ILog iLog = new Factory().NewLogInstance();
                    // A zero handle means no logon UI window was passed in, so neither window is
                    // moved.
                    if (base.LogonUIWindowHandle != 0)
                    {
                        iLog.Debug($"LogonUIWindowHandle = {base.LogonUIWindowHandle}");
                        if (base.UIWindowHandle != 0)
                        {
                            iLog.Debug($"UIWindowHandle = {base.UIWindowHandle}");
                            iLog.Debug($"Setting {base.UIWindowHandle} to topmost and activating");
                            IntPtr wnd = (IntPtr)base.UIWindowHandle;
                            IntPtr insertAfter = (IntPtr)(-2);
                            // SWP_NOMOVE and SWP_NOSIZE make the zero position and size arguments
                            // ignored, so only the z-order changes.
                            WinAPI.SetWindowPos(wnd, insertAfter, 0, 0, 0, 0, WinAPI.SetWindowPosFlags.SWP_NOMOVE | WinAPI.SetWindowPosFlags.SWP_NOSIZE);
                        }
                        iLog.Debug($"Setting {base.LogonUIWindowHandle} to bottom and NOT activating");
                        IntPtr wnd2 = (IntPtr)base.LogonUIWindowHandle;
                        IntPtr insertAfter2 = (IntPtr)WinAPI.HWND_BOTTOM;
                        WinAPI.SetWindowPos(wnd2, insertAfter2, 0, 0, 0, 0, WinAPI.SetWindowPosFlags.SWP_NOMOVE | WinAPI.SetWindowPosFlags.SWP_NOSIZE | WinAPI.SetWindowPosFlags.SWP_NOACTIVATE);
                    }
                }
                dispatcherTimer.Stop();
            };
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1.0);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Requires CreateCommandButtons to have created the timer; the IsEnabled checks make
        /// repeated stop or start calls harmless.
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
    }
}
