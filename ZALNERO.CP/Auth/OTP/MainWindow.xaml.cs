/*
 * Runs the one-time-code step as a sign-in plugin window. Initialize stores the settings and
 * callback; AuthenticateUser passes them to the view model along with the user and any password
 * recovery id, then shows the window modally. Once the window closes, AuthenticateUser returns
 * whatever result the view model holds.
 */
using System;
using System.Windows;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.OTP.CP
{
    /// <summary>
    /// The OTP method's window: asks for the code of the user's authenticator.
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        private ISettings _settings;
        private ICallback _callback;

        public MainWindow()
        {
            InitializeComponent();
            // EntryComplete closes the window, which ends the modal ShowDialog in
            // AuthenticateUser.
            OTPViewModel.EntryComplete += (sender, e) => Close();
        }

        public int AuthenticateUser(IUser user)
        {
            OTPViewModel.User = user;
            OTPViewModel.PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
            OTPViewModel.ApplyPluginSettings(_settings, _callback);
            try
            {
                ShowDialog();
            }
            finally
            {
                // In finally, so the inactivity timer stops even if ShowDialog throws.
                OTPViewModel.Dispose();
            }
            return OTPViewModel.AuthenticationResult;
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
