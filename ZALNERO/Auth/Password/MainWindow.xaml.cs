/*
 * Xamarin.Forms page that passes its user, authentication result, display platform and plugin
 * settings straight through to PasswordViewModel, keeping no state of its own. The constructor
 * links the view model's EntryComplete to this page's event, so callers only need to listen on the
 * page.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.Password
{
    [DesignTimeVisible(true)]
    public partial class MainWindow : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        public event EventHandler EntryComplete;

        public int AuthenticationResult
        {
            get { return PasswordViewModel.AuthenticationResult; }
            set { PasswordViewModel.AuthenticationResult = value; }
        }

        public IUser User
        {
            get { return PasswordViewModel.User; }
            set { PasswordViewModel.User = value; }
        }


        public MainWindow()
        {
            InitializeComponent();
            // Placed after InitializeComponent, which sets up PasswordViewModel from the XAML.
            PasswordViewModel.EntryComplete += OnPasswordEntryComplete;
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            PasswordViewModel.ApplyPluginSettings(pluginSettings, callback);
        }
        /// <summary>
        /// Both policy sets are accepted and ignored; nothing is passed on to the view model.
        /// </summary>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public string DisplayPlatform
        {
            get { return PasswordViewModel.DisplayPlatform; }
            set { PasswordViewModel.DisplayPlatform = value; }
        }
        

        /// <summary>
        /// Re-raises with the view model's sender rather than this page, and does nothing when
        /// there are no subscribers.
        /// </summary>
        private void OnPasswordEntryComplete(object sender, EventArgs e)
        {
            EntryComplete?.Invoke(sender, e);
        }
    }
}
