/*
 * Holds the shared state of an admin configuration dialog: bound admin name, password, busy flag
 * and message, plus commands that a derived class creates. The host first passes settings and
 * callback through ApplyPluginSettings and the user through User.
 * OnAdminVerificationCompleteButtonclick then loads an authentication plugin with those and tries
 * to authenticate the user. Property setters raise PropertyChanged for bindings, and edits to the
 * admin name or password call the derived OnButtonStateChange. The host learns of completion
 * through EntryComplete and reads the outcome from AuthenticationResult.
 */
using System;
using System.Net.NetworkInformation;
using System.Security;
using System.Windows.Input;
using Xamarin.Forms;
using ZALNERO.Interfaces;
using System.ComponentModel;
using ZALNERO.RapidIdentityAPI;


namespace ZALNERO.Auth.Configuration
{
	/// <summary>
	/// Common plugin logic without the GUI related functions.
	/// </summary>
	public abstract class ConfigurationViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
	{
        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
		/// <summary>
		/// Backing field for waitingForServer; writing it directly skips the change notifications
		/// that the property raises.
		/// </summary>
		public bool _passwordspin;
        protected IAdminConfigurationAPI _FusConfigurationAPI;
        #region Required by IAuthUI
        protected string _userMessage = string.Empty;
		protected string _Password = string.Empty;
        protected string _adminname = string.Empty;

        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        #region IVMAuthenticationResult

        public int AuthenticationResult { get; set; }
        #endregion
        #region IVMSettings
        public ISettings PluginSettings { get { return _pluginSettings; } }
        public ICallback Callback { get { return _callback; } }
        #endregion

        #region IVMUserEvent
        public event EventHandler EntryComplete;
        public int UIWindowHandle { get; set; }
        public int LogonUIWindowHandle { get; set; }
        #endregion

        /// <summary>
        /// Gets or sets the command to be executed when the log on button is clicked.
        /// </summary>
        public ICommand OKCommand { get; protected set; }

        /// <summary>
        /// Gets or sets the command to be executed when the cancel button is clicked.
        /// </summary>
        public ICommand CancelCommand { get; protected set; }

     

        public ICommand AdminOKCommand { get; protected set; }

        public ICommand AdminCancelCommand { get; protected set; }

        #endregion


        public ConfigurationViewModelBase()
        {
            // This is a virtual call from the base constructor, so the subclass override runs
            // before the subclass's own constructor body.
            CreateCommandButtons();
            
        }


        /// <summary>
        /// EntryComplete is raised whatever the outcome, and the cancel commands use this method
        /// too, so handlers must read AuthenticationResult to tell OK from cancel.
        /// </summary>
        public void OnOKButtonClick()
        {
            EntryComplete?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Fires OnPropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #region IVMUser
        /// <summary>
        /// Saves UI related plugin and host settings.
        /// </summary>
        /// <param name="pluginSettings">Plugin settings.</param>
        /// <param name="callback">Host app callback object.</param>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            // The settings and callback are kept for OnAdminVerificationCompleteButtonclick, so
            // this must be called before that method.
            _pluginSettings = pluginSettings;
            _callback = callback;
        }
        public string DisplayPlatform { get; set; }
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        /// <summary>
        /// Stores the applied user encapsulating username and password.
        /// </summary>
        public IUser User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                }
            }
        }
        #endregion


        #region GraphicPasswordData and Security WP

        public bool waitingForServer
        {
            get { return _passwordspin; }
            set
            {

                if (_passwordspin != value)
                {
                    _passwordspin = value;
                    OnPropertyChanged("waitingForServer");
                    // IsUIElementVisible is derived from this flag, so it must be announced as
                    // well or bound elements would keep their old visibility.
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        /// <summary>
        /// Inverse of waitingForServer: while a server call is pending (true), bound elements are
        /// hidden (false).
        /// </summary>
        public bool IsUIElementVisible
        {
            get { return !waitingForServer; }

        }


        public string Adminname
        {
            get { return _adminname; }

            set
            {

                if (_adminname != value)
                {
                    _adminname = value;
                    OnPropertyChanged("Adminname");
                    // Lets the subclass refresh the commands' CanExecute after each real edit;
                    // nothing happens when the value is unchanged.
                    OnButtonStateChange();
                }
            }
        }

        public string Password
        {
            get { return _Password; }

            set
            {

                if (_Password != value)
                {
                    _Password = value;
                    OnPropertyChanged("Password");
                    OnButtonStateChange();
                }
            }
        }
        public string UserMessage
        {
            get
            {
                return _userMessage;
            }
            // There is no equality check here: every assignment notifies, and AdminAuthResponse is
            // announced alongside it, so a view re-reads both values.
            set
            {
                _userMessage = value;
                OnPropertyChanged("UserMessage");
                OnPropertyChanged("AdminAuthResponse");
            }
        }
        public bool AdminAuthResponse { get; set; }

        #endregion

        #region IS_ENABLE FLAG

        public bool IsFUSEnable { get; set; }

        public bool IsMSCPEnable { get; set; }

        public bool IsWACCPEnable { get; set; }

        public bool IsILogonEnable { get; set; }
        public bool OnAdminVerificationCompleteButtonclick()
        {
            bool success = false;
            // A new factory is built on each call from the settings given to ApplyPluginSettings,
            // and it also supplies the logger used on failure.
            IFactory RIfactory = new RapidIdentityAPI.Factory(_pluginSettings);
            DisplayPlatform = "CP";
            // The plugin is named as "assembly;type" and cast with as, so a type that does not
            // implement IAuthPlugin yields null here.
            IAuthPlugin authPlugin = RIfactory.InstantiateAPI("ZALNERO.Auth.Configuration.dll;ZALNERO.Auth.Configuration.FUSConfiguration", DisplayPlatform) as IAuthPlugin;

            // Initialize runs outside the try, so its exceptions reach the caller and the finally
            // block does not run UnInitialize for them.
            authPlugin.Initialize(_pluginSettings, _callback);
            try
            {
                // Any exception counts as failure, and a normal return counts as success.
                authPlugin.AuthenticateUser(_user);
                success = true; 
                
            }
            catch (Exception ex)
            {
				RIfactory.NewLogInstance().Warning($"Failed to handle FUS Configuration dialog: {ex}");
              
				success = false;
            }
            
            finally
            {
                // Runs on both outcomes, so the plugin is released whether or not authentication
                // threw.
                authPlugin.UnInitialize();
            }
            return success;
        }

		/// <summary>
		/// Allows UI thread to process upcoming messages, for example close the popup or display a message.
		/// </summary>
		public object ExitFrame(object f)
		{
			((System.Windows.Threading.DispatcherFrame)f).Continue = false;

			return null;
		}

		/// <summary>
		/// Processes pending dispatcher work synchronously: PushFrame runs a nested message loop
		/// until ExitFrame clears Continue.
		/// </summary>
		public void DoEvents()
		{
			System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
			// Background priority is below input and rendering, so ExitFrame runs only after that
			// queued work, letting the UI repaint or close a popup before DoEvents returns.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
				System.Windows.Threading.DispatcherPriority.Background,
				new System.Windows.Threading.DispatcherOperationCallback(ExitFrame), frame);
			System.Windows.Threading.Dispatcher.PushFrame(frame);
		}

		#endregion

	}
}
