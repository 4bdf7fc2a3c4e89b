/*
 * A Xamarin.Forms page that hands its user, display-platform, policy and plugin-settings members
 * straight to its UserViewModel and re-raises that view model's EntryComplete event as its own.
 * The constructor subscribes to the view model only after InitializeComponent has run, so code
 * listening on the page is told when entry completes.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZALNERO.Interfaces;

namespace ZALNERO.Auth
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class UserNamePage : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies
    {
        public event EventHandler EntryComplete;

        public IUser User
        {
            get
            {
                return (this.UserViewModel.User);
            }
            set
            {
                this.UserViewModel.User = value;
            }
        }

        public UserNamePage ()
        {
			InitializeComponent();

            // The page holds this subscription for its whole lifetime and never removes it.
            this.UserViewModel.EntryComplete += OnUserNameEntryComplete;            
        }

        private void OnUserNameEntryComplete(object sender, EventArgs e)
        {
            // The sender and arguments pass through unchanged, so listeners see the view model's
            // sender, not this page. Nothing is raised when no one has subscribed.
            EntryComplete?.Invoke(sender, e);
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            this.UserViewModel.ApplyPolicies(WorkstationPolicies, UserPolicies);
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            this.UserViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        public string DisplayPlatform
        {
            get
            {
                return (this.UserViewModel.DisplayPlatform);
            }
            set
            {
                this.UserViewModel.DisplayPlatform = value;
            }
        }
    }
}
