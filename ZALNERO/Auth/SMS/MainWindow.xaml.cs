/*
 * A Xamarin.Forms page that keeps no state of its own. The user, display platform and
 * authentication result it exposes are read from and written to SMSViewModel. Plugin settings and
 * callback are handed on to it, and its EntryComplete event is raised again by the page, so
 * callers reach the view model only through this page.
 */
using System;
using ZALNERO.Interfaces;

using Xamarin.Forms;
using System.ComponentModel;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.SMS
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [DesignTimeVisible(true)]
    public partial class MainWindow : ContentPage, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {

		/// <summary>
		/// No backing field: both accessors go straight to SMSViewModel, so the page and view model
		/// never hold different values.
		/// </summary>
		public int AuthenticationResult
		{
			get
			{
				return SMSViewModel.AuthenticationResult;
			}

			set
			{
				SMSViewModel.AuthenticationResult = value;
			}
		}
		
		#region Events

		/// <summary>
		/// <see cref="IVMUserEvent"/>
		/// </summary>
		public event EventHandler EntryComplete;

		#endregion Events

		#region Properties

		/// <summary>
		/// <see cref="IVMUser"/>
		/// </summary>
		public IUser User
		{
			get
			{
				return SMSViewModel.User;
			}

			set
			{
				SMSViewModel.User = value;
			}
		}

		#endregion Properties

		/// <summary>
		/// Constructor
		/// </summary>
		public MainWindow()
        {

            InitializeComponent();

            // Subscribed once, after InitializeComponent loads the XAML, and never removed.
            SMSViewModel.EntryComplete += OnSMSEntryComplete;

        }

        /// <summary>
        /// Passes the plugin settings and callback on to the view model
        /// </summary>
        /// <param name="pluginSettings"></param>
        /// <param name="callback"></param>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {

            SMSViewModel.ApplyPluginSettings(pluginSettings, callback);
            
        }

		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}

		#region Properties

		/// <summary>
		/// <see cref="IVMUser"/>
		/// </summary>
		public string DisplayPlatform
        {
			get
			{
				return SMSViewModel.DisplayPlatform;
			}

			set
			{
                SMSViewModel.DisplayPlatform = value;
            }
        }

        #endregion Properties


        #region Event handlers

        private void OnSMSEntryComplete(object sender, EventArgs e)
        {
			// Raised again with the view model's own sender, not this page; the null-conditional
			// skips the call when nothing is subscribed.
			EntryComplete?.Invoke(sender, e);
		}

        #endregion Event handlers
        
	}

}
