/*
 * Runs the account-claim window: ShowDialog asks the view model to start a claim session with the
 * stored plugin settings, shows its message and returns Cancel if none opens, otherwise blocks
 * until EntryComplete closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using ZALNERO.Interfaces;

namespace ZALNERO.Claim.CP
{
    /// <summary>
    /// The claim-my-account window the user name page opens.
    /// </summary>
    public partial class MainWindow : Window, IWindowViewControl, IVMSetUserAuthPolicies
    {
        /// <summary>
        /// Set only by ApplyPluginSettings, which must run before ShowDialog passes it to Start.
        /// </summary>
        private ISettings _settings;

        public MainWindow()
        {
            InitializeComponent();
            ClaimViewModel.EntryComplete += (sender, e) => Close();
        }

        public string DisplayPlatform { get; set; }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _settings = pluginSettings;
        }

        /// <summary>
        /// OK once the account is claimed; Cancel when the user leaves or no claim session opens.
        /// </summary>
        public new WVCDialogResult ShowDialog()
        {
            if (!ClaimViewModel.Start(_settings))
            {
                MessageBox.Show(ClaimViewModel.UserMessage);
                return WVCDialogResult.Cancel;
            }
            base.ShowDialog();
            // Closing the window any other way leaves Step short of Done, giving Cancel.
            return ClaimViewModel.Step == ClaimViewModel.Done ? WVCDialogResult.OK : WVCDialogResult.Cancel;
        }

        private void SecretChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound in WPF, so each change is copied into the
            // bound ClaimField here.
            PasswordBox box = (PasswordBox)sender;
            ((ClaimField)box.DataContext).Value = box.Password;
        }
    }
}
