using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Configuration
{
    /// <summary>
    /// Provides login screen for admin password
    /// </summary>
    [DesignTimeVisible(true)]
    public partial class Adminlogin : ContentPage, IVMSetUserAuthPolicies, IVMUserEvent
    {
        #region IVM Methods

        /// <summary>
        /// Gets or sets the result of an authentication attempt.
        /// </summary>
        /// <value>Returns an __int__ result code held by the view model.</value>
        public int AuthenticationResult
        {
            // No state is held here; the value lives on the view model declared in the XAML as the
            // page's binding context, so pages and bindings see one value.
            get { return ConfigurationViewModel.AuthenticationResult; }
            set { ConfigurationViewModel.AuthenticationResult = value; }
        }

        /// <summary>
        /// Gets and Sets an IUser object.
        /// </summary>
        /// <value>Returns an <see cref="IUser" /> object.</value>
        public IUser User
        {
            // Forwarded to the view model like the other IVM members, so setting it before or
            // after the page is shown reaches the same instance.
            get { return ConfigurationViewModel.User; }
            set { ConfigurationViewModel.User = value; }
        }

        /// <summary>
        /// Gets and sets the display platform. 
        /// </summary>
        public string DisplayPlatform
        {
            get { return ConfigurationViewModel.DisplayPlatform; }
            set { ConfigurationViewModel.DisplayPlatform = value; }
        }

        #endregion


        /// <summary>
        /// EntryComplete handler: gets triggered when the entry of a password is complete
        /// </summary>
        public event EventHandler EntryComplete;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZALNERO.Auth.Configuration.Adminlogin"/> class.
        /// </summary>
        public Adminlogin()
        {
            InitializeComponent();
            // The view model is created by InitializeComponent from the XAML, so this subscription
            // must follow that call or ConfigurationViewModel would still be null.
            ConfigurationViewModel.EntryComplete += OnAdminConfigEntryComplete;
        }

        /// APPLY PLUGIN SETTINGS
        /// <exclude />
        /// <summary>
        /// Refreshes all UI with new Settings
        /// </summary>
        /// <param name="callback">Callback.</param>
        /// <param name="pluginSettings">The plugin settings to apply.</param>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            // Settings and callback are handed straight to the view model, which owns the bound UI
            // state this page displays.
            ConfigurationViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        /// <summary>
        /// Applies the policies.
        /// </summary>
        /// <param name="WorkstationPolicies">Workstation policies.</param>
        /// <param name="UserPolicies">User policies.</param>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        void OnAdminConfigEntryComplete(object sender, EventArgs e)
        {
            // The original sender from the view model is passed on rather than this page, so
            // handlers receive the view model as sender.
            EntryComplete?.Invoke(sender, e);
        }
    }
}
