using System;
using System.Windows;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.PingMe.CP
{
    /// <summary>
    /// The PingMe method's window: waits for the user's answer to the push sent to the phone.
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        private ISettings _settings;
        private ICallback _callback;

        public MainWindow()
        {
            InitializeComponent();
            PingMeViewModel.EntryComplete += (sender, e) => Close();
        }

        public int AuthenticateUser(IUser user)
        {
            PingMeViewModel.User = user;
            PingMeViewModel.PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
            PingMeViewModel.ApplyPluginSettings(_settings, _callback);
            // Closing the window by other means than the view model ends the step as cancelled.
            PingMeViewModel.AuthenticationResult = (int)AuthenticationResult.Cancelled;
            try
            {
                ShowDialog();
            }
            finally
            {
                PingMeViewModel.Dispose();
            }
            return PingMeViewModel.AuthenticationResult;
        }

        public int EnrollUser(IUser user)
        {
            throw new NotSupportedException();
        }

        public int Initialize(ISettings settings, ICallback callback)
        {
            _settings = settings;
            _callback = callback;
            return 0;
        }

        public void UnInitialize()
        {
        }
    }
}
