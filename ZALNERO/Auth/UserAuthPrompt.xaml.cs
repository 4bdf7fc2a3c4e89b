/*
 * Presents a page that hands its user, display platform, policies and plugin settings straight to
 * UserAuthPromptViewModel and re-raises that object's EntryComplete as its own, so callers can
 * work through the page's interfaces alone.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class UserAuthPrompt : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies
    {
        public IUser User
        {
            get { return UserAuthPromptViewModel.User; }
            set { UserAuthPromptViewModel.User = value; }
        }

        public UserAuthPrompt()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, so each completion the view model raises
            // reaches this page's subscribers.
            UserAuthPromptViewModel.EntryComplete += OnUserAuthenticationComplete;
        }

        private void OnUserAuthenticationComplete(object sender, EventArgs e)
        {
            // The sender is passed on unchanged, so handlers see the view model rather than this
            // page; with no subscribers, nothing happens.
            EntryComplete?.Invoke(sender, e);
        }

        public event EventHandler EntryComplete;

        /// <summary>
        /// Both policy sets reach the view model as given and in the same order.
        /// </summary>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            UserAuthPromptViewModel.ApplyPolicies(WorkstationPolicies, UserPolicies);
        }

        public string DisplayPlatform
        {
            get { return UserAuthPromptViewModel.DisplayPlatform; }
            set { UserAuthPromptViewModel.DisplayPlatform = value; }
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            UserAuthPromptViewModel.ApplyPluginSettings(pluginSettings, callback);
        }
    }
}
