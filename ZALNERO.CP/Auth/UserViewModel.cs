using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Auth.CP
{
    /// <summary>
    /// View model of the logon screen's user name page. An idle user is signed out of the page as
    /// by Cancel.
    /// </summary>
    public class UserViewModel : UserViewModelBase
    {
        private DispatcherTimer inactivityTimer;

        /// <summary>
        /// The page's spinner and failure message, shown and hidden by the QR code command.
        /// </summary>
        public UIElement BusySpinner { get; set; }
        public UIElement UserMessage { get; set; }

        protected override void CreateCommandButtons()
        {
            ButtonCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);
            QRCodeScanCommand = new QRCodeCommand(this);
            ClaimMyAccount = new ClaimMyAccountCommand(this);
            ForgotUsernameCommand = new ForgotUsernameCommand(this);

            inactivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            inactivityTimer.Tick += (sender, e) =>
            {
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    StopInactivityTimer();
                    CancelCommand.Execute(null);
                }
            };
            inactivityTimer.Start();
        }

        public void StopInactivityTimer()
        {
            inactivityTimer.Stop();
        }

        public void StartInactivityTimer()
        {
            inactivityTimer.Start();
        }

        protected override void OnButtonStateChange()
        {
            ((OKCommand)ButtonCommand).ChangeCanExecute();
        }
    }
}
