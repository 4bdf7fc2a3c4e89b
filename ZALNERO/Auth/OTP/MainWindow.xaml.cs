/*
 * Wraps an OTP view model in a Xamarin.Forms page. The user, the authentication result, the
 * display platform and the plugin settings all pass straight through to OTPViewModel, and the view
 * model's EntryComplete event is raised again from the page. The constructor calls
 * InitializeComponent before it touches OTPViewModel.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZALNERO.Interfaces;

namespace ZALNERO.Auth.OTP
{
    [DesignTimeVisible(true)]
    public partial class MainWindow : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        public int AuthenticationResult
        {
            get { return OTPViewModel.AuthenticationResult; }
            set { OTPViewModel.AuthenticationResult = value; }
        }

        public event EventHandler EntryComplete;

        public IUser User
        {
            get { return OTPViewModel.User; }
            set { OTPViewModel.User = value; }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Subscribed once per page instance, so the page raises EntryComplete each time the
            // view model does.
            OTPViewModel.EntryComplete += OnOTPEntryComplete;
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            OTPViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public string DisplayPlatform
        {
            get { return OTPViewModel.DisplayPlatform; }
            set { OTPViewModel.DisplayPlatform = value; }
        }

        private void OnOTPEntryComplete(object sender, EventArgs e)
        {
            // The view model's sender is passed on unchanged, so handlers receive it rather than
            // this page. The null-conditional call skips raising when there are no subscribers.
            EntryComplete?.Invoke(sender, e);
        }

    }
}
