using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALNERO.Interfaces;
using ZALNERO.Auth.PingMe.Properties;

namespace ZALNERO.Auth.PingMe 
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	[DesignTimeVisible(true)]
	public partial class MainWindow : IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
	{
		/// <summary>
		/// Events
		/// </summary>
		public event EventHandler EntryComplete;

        #region Implement IVMAuthenticationResult
        /// <summary>
        /// Forward the AuthenticationResult property to the PingMeViewModel
        /// </summary>
        public int AuthenticationResult
        {
            // Reads and writes go straight to the view model, so the page keeps no copy of the
            // result.
            get { return PingMeViewModel.AuthenticationResult; }
            set { PingMeViewModel.AuthenticationResult = value; }
        }
        #endregion

        #region Implement IVMUser Interface
        /// <summary>
        /// Forward the User property to the PingMeViewModel
        /// </summary>
        public IUser User
		{
			get
			{
				return PingMeViewModel.User;
			}
			set
			{
				PingMeViewModel.User = value;
			}
		}
		#endregion Implement IVMUser


		public MainWindow()
		{
			InitializeComponent();

			// Subscribed once in the constructor so completion from the view model reaches the
			// host through this page's own EntryComplete.
			PingMeViewModel.EntryComplete += OnPingComplete;
		}

		/// <summary>
		/// Settings and callback pass through unchanged; the page holds neither.
		/// </summary>
		public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
		{
			PingMeViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        /// <summary>
        /// Forwarded like User, so the view model is the only store of the platform value.
        /// </summary>
        public string DisplayPlatform
        {
            get { return PingMeViewModel.DisplayPlatform; }
            set { PingMeViewModel.DisplayPlatform = value; }
        }

        #region Implement IVMSetUserAuthPolicies

		/// <summary>
		/// This method is called when the provide is loaded into RapidAuth.  it 
		/// delivers the workstation and user level policies.
		/// </summary>
		/// <param name="WorkstationPolicies"></param>
		/// <param name="UserPolicies"></param>
		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}

		/// <summary>
		/// Re-raises with the view model's sender; nothing happens when no host has subscribed.
		/// </summary>
		void OnPingComplete(object sender, EventArgs e)
		{
			if (EntryComplete != null)
				EntryComplete(sender, e);
		}

		#endregion Implement IVMSetUserAuthPolicies
	}
}
