using System;
using System.Windows;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.SMS.CP
{
    /// <summary>
    /// The SMS method's window: texts a code to the user and checks the code typed.
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        private ISettings _settings;
        private ICallback _callback;

        public MainWindow()
        {
            InitializeComponent();
            SMSViewModel.EntryComplete += (sender, e) => Close();
        }

        /// <summary>
        /// In password recovery the code was sent by the recovery step; otherwise it is sent here and
        /// the window opens only when it went.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            SMSViewModel.User = user;
            SMSViewModel.PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
            SMSViewModel.ApplyPluginSettings(_settings, _callback);
            try
            {
                if (!string.IsNullOrWhiteSpace(SMSViewModel.PasswordRecoverid) || SMSViewModel.SendSMS(_settings, _callback))
                {
                    ShowDialog();
                }
                else
                {
                    SMSViewModel.AuthenticationResult = (int)AuthenticationResult.Failed;
                }
            }
            finally
            {
                SMSViewModel.Dispose();
            }
            return SMSViewModel.AuthenticationResult;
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
