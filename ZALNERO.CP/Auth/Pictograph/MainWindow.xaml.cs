using System;
using System.Windows;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Pictograph.CP
{
    /// <summary>
    /// The pictograph method's window: the user picks an enrolled picture in each set of the grid.
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        private ISettings _settings;
        private ICallback _callback;

        public MainWindow()
        {
            InitializeComponent();
            PictographViewModel.EntryComplete += (sender, e) => Close();
        }

        /// <summary>
        /// The pictures are loaded before the window opens (in password recovery from the session's
        /// challenges); a user with none enrolled gets the message and the view model's result.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            PictographViewModel.User = user;
            PictographViewModel.PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
            // Closing the window by other means than the view model ends the step as cancelled.
            PictographViewModel.AuthenticationResult = (int)AuthenticationResult.Cancelled;
            PictographViewModel.ApplyPluginSettings(_settings, _callback);
            try
            {
                if (PictographViewModel.PictoGrid.Count > 0)
                {
                    ShowDialog();
                }
                else
                {
                    MessageBox.Show(PictographViewModel.UserMessage);
                }
            }
            finally
            {
                PictographViewModel.Dispose();
            }
            return PictographViewModel.AuthenticationResult;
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
