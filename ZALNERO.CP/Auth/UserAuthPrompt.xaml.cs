using System;
using System.Windows;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.CP
{
    /// <summary>
    /// The logon screen's authentication prompt: offers the user's policies and runs the chosen
    /// method's window until the policy is passed or the user cancels.
    /// </summary>
    public partial class UserAuthPrompt : Window, IVMUser, IWindowViewControl, IVMSetUserAuthPolicies
    {
        public UserAuthPrompt()
        {
            InitializeComponent();
            UserAuthPromptViewModel.EntryComplete += OnUserAuthenticationComplete;
        }

        public IUser User
        {
            get { return UserAuthPromptViewModel.User; }
            set { UserAuthPromptViewModel.User = value; }
        }

        public string DisplayPlatform
        {
            get { return UserAuthPromptViewModel.DisplayPlatform; }
            set { UserAuthPromptViewModel.DisplayPlatform = value; }
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            // Recovery's step one (004) sets "ismfapolicy"; the method choice then sends the policy choice.
            UserAuthPromptViewModel.IsPasswordRecovery = User.SessionAccount.GetSettingAsBool("useridentity", "ismfapolicy");
            UserAuthPromptViewModel.ApplyPolicies(WorkstationPolicies, UserPolicies);
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            UserAuthPromptViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        /// <summary>
        /// OK once the user has passed a method of the policy; Cancel otherwise.
        /// </summary>
        public new WVCDialogResult ShowDialog()
        {
            // A policy with a single method starts it at once.
            Loaded += (sender, e) =>
            {
                if (UserAuthPromptViewModel.AllAuthMethods.Count == 1)
                {
                    UserAuthPromptViewModel.AuthenticateMethodSelected.Execute(UserAuthPromptViewModel.AllAuthMethods[0]);
                }
            };
            base.ShowDialog();
            UserAuthPromptViewModel.StopInactivityTimer();
            return User.AuthenticatedWith.Count > 0 ? WVCDialogResult.OK : WVCDialogResult.Cancel;
        }

        private void OnUserAuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }
    }
}
