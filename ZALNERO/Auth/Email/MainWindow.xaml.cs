/*
 * Hosts the e-mailed code page and lets the sign-in host use the page as if it were the view
 * model. The constructor relays the view model's EntryComplete as the page's own event, and the
 * interface members read and write through to EmailViewModel.
 */
using System;
using Xamarin.Forms;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Email
{
    /// <summary>
    /// The e-mailed code page; every member forwards to the view model of its XAML.
    /// </summary>
    public partial class MainWindow : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        public event EventHandler EntryComplete;

        public MainWindow()
        {
            InitializeComponent();
            // The sender passed on is the view model, not the page.
            EmailViewModel.EntryComplete += (sender, e) => EntryComplete?.Invoke(sender, e);
        }

        public int AuthenticationResult
        {
            get { return EmailViewModel.AuthenticationResult; }
            set { EmailViewModel.AuthenticationResult = value; }
        }

        public IUser User
        {
            get { return EmailViewModel.User; }
            set { EmailViewModel.User = value; }
        }

        public string DisplayPlatform
        {
            get { return EmailViewModel.DisplayPlatform; }
            set { EmailViewModel.DisplayPlatform = value; }
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            EmailViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        /// <summary>
        /// Policies are not passed to the view model.
        /// </summary>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }
    }
}
