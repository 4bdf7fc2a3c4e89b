/*
 * Base view model for the Duo method choice screen, exposing commands for passcode, push, SMS,
 * cancel and retry that subclasses create. It holds the user, settings and callback, plus a Push
 * view model to which CancelVerify forwards. AllowNextMethod is re-announced whenever User or
 * PasswordRecoverid changes. It hides the next method during password recovery or when only one
 * policy applies. The static IsPasswordRecovery and DuoEnrollOrAuthenticated values are shared by
 * every instance. The push and passcode view models read IsPasswordRecovery to choose their
 * progress text.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using ZALNERO.Auth.Duo.Properties;

namespace ZALNERO.Auth.Duo
{
	public abstract class DuoViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult,IVMAuthenticationDevice
	{
		protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);
		protected IUser _user;
		protected ISettings _pluginSettings;
		protected ICallback _callback;
		protected string _userMessage;
		/// <summary>
		/// These resource texts are read once, when the type is initialized.
		/// </summary>
		public static string INVALID_DUOAUTHENTICATION = Resources.InvalidDuoAuth;
		public static string INVALID_DUO = Resources.AuthenticationFailedMessage;
		protected abstract void CreateCommandButtons();

		#region CreateCommand
		public ICommand CancelCommand { get; protected set; }

		public ICommand RetryCommand { get; protected set; }
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The push that the Push button started; its verification is what CancelVerify cancels.
		/// </summary>
		protected DuoPushViewModelBase Push;

		#region IVMCancelLogin
		/// <summary>
		/// Does nothing until a subclass has assigned Push.
		/// </summary>
		public void CancelVerify()
		{
			if (Push != null)
				Push.CancelVerify();
		}
		#endregion
		#region To maintain Push authentication
		protected bool _authenticationStarted;
		#endregion
		#region Animation Logic
		private bool _PerformAnimation;
		public bool PerformAnimation
		{
			get { return _PerformAnimation; }
			set
			{
				if (_PerformAnimation != value)
				{
					_PerformAnimation = value;
					OnPropertyChanged("PerformAnimation");
				}
			}
		}

		public void OnOKButtonClick()
		{
			if (EntryComplete != null)
				EntryComplete(this, new EventArgs());
		}

		public event EventHandler EntryComplete;
		#endregion
		#region Record user name and public messages that can be shared with all members in the class
		protected string _username = string.Empty;
		protected string _progressIndicatorMsg = string.Empty;
		#endregion
		#region IVMSetPluginSettings
		public ISettings PluginSettings
		{
			get { return _pluginSettings; }
		}

		public ICallback Callback
		{
			get { return _callback; }
		}
		#endregion

		#region Duo Passcode View parameter binding
		public ICommand PasscodeButtonCommand
		{
			get;
			protected set;
		}

		public ICommand DuoPushButtonCommand
		{
			get;
			protected set;
		}

		public ICommand SmsButtonCommand
		{
			get;
			protected set;
		}

		/// <summary>
		/// With no user yet, the progress setter leaves the text empty; CreateCommandButtons then
		/// runs before any subclass constructor body.
		/// </summary>
		public DuoViewModelBase()
		{
			ProgressIndicatorMsg = string.Empty;
			CreateCommandButtons();
		}

		public IUser User
		{
			get
			{
				return _user;
			}
			// Expects a non-null user. AllowNextMethod is re-announced here because its value
			// depends on the user's policies, and DoEvents lets the bindings redraw before the
			// caller continues.
			set
			{
				if (_user != value)
				{
					_user = value;
					UserMessage = "Pushing " + _user.UserDisplayName;
					ProgressIndicatorMsg = _progressIndicatorMsg;
					OnPropertyChanged("User");
					OnPropertyChanged("AllowNextMethod");
					DoEvents();
				}
			}
		}

		public string SelectedDevice
		{
			get;
			set;
		}

		public int? SmsNextCode { get; set; }


		public string ProgressIndicatorMsg
		{
			get { return _progressIndicatorMsg; }
			// The assigned value is ignored. The text is rebuilt only when the user has more than
			// one method; for example, AuthMethodCount 2 with nothing in AuthenticatedWith gives
			// Step 1 of 2 : Duo Authentication. Otherwise the previous text, initially empty, is
			// kept and still re-announced.
			set
			{
				if (_user != null && _user.AuthMethodCount > 1)
				{
					var authenticatedWith = _user.AuthenticatedWith.Count + 1;
					_progressIndicatorMsg = string.Format("Step {0} of {1} : Duo Authentication", authenticatedWith, _user.AuthMethodCount);
				}
				OnPropertyChanged("ProgressIndicatorMsg");
			}
		}

		#endregion

		public object ExitFrame(object f)
		{
			((DispatcherFrame)f).Continue = false;
			return null; // Stop operation and exit Dispatcher
		}

		#region INotifyPropertyChanged implementation

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		public string Number { get; set; }
		#region User custom messages
		#region UserMessage 
		public string UserMessage { get { return _userMessage; } set { if (_userMessage != value) { _userMessage = value; OnPropertyChanged("UserMessage"); } } }
		#endregion
		#region AuthenticationResult
		private int _authenticationResult;
		public int AuthenticationResult { get { return _authenticationResult; } set { _authenticationResult = value; } }

		#endregion
		// This property will identify the Authentication User is Enrolled or not
		#region DuoEnrollOrAuthenticated
		private static int _DuoEnrollOrAuthenticated;
		/// <summary>
		/// Static, so every instance sees and changes the same value.
		/// </summary>
		public static int DuoEnrollOrAuthenticated { get { return _DuoEnrollOrAuthenticated; } set { _DuoEnrollOrAuthenticated = value; } }
		#endregion
		#endregion
		public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
		{
			_pluginSettings = pluginSettings;
			_callback = callback;
		}
		/// <summary>
		/// Runs a nested message loop until ExitFrame executes at Background priority, so pending
		/// input and rendering work is handled first.
		/// </summary>
		public void DoEvents()
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);

			Dispatcher.PushFrame(frame);
		}
		private bool Initialized()
		{
			return _pluginSettings != null && _callback != null && _user != null;
		}

		#region IVMSetPluginSettings
		public string DisplayPlatform { get; set; }

		/// <summary>
		/// Both policy arguments are ignored.
		/// </summary>
		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}

		#endregion
		#region Validate the policies applied on the user
		/// <summary>
		/// False with no user or no policies, and false whenever a password recovery id is set;
		/// otherwise true only for more than one policy. For example, two policies with an empty id
		/// give true, while the same user with a recovery id gives false.
		/// </summary>
		public bool AllowNextMethod
		{
			get
			{
				if (_user != null && _user.AuthPolicies != null)
				{
					if (!string.IsNullOrWhiteSpace(PasswordRecoverid))
						return false;

					if (_user.AuthPolicies.Count > 1)
						return true;
					else
						return false;
				}
				return false;
			}
		}
		#endregion
		#region Record password recovery id that can be shared to all the members in this class
		protected string _passwordRecoverId = string.Empty;
		public string PasswordRecoverid
		{
			get { return _passwordRecoverId; }
			// A new id re-announces AllowNextMethod, which depends on it, and re-runs the progress
			// setter.
			set
			{
				if (_passwordRecoverId != value)
				{
					_passwordRecoverId = value;
					OnPropertyChanged("PasswordRecoverid");
					OnPropertyChanged("AllowNextMethod");
					ProgressIndicatorMsg = _progressIndicatorMsg;
				}
			}
		}


		#region IsPasswordRecovery
		private static bool _IsPasswordRecovery;
		/// <summary>
		/// Static; the push and passcode view models read it to drop the step count from their
		/// progress text.
		/// </summary>
		public static bool IsPasswordRecovery { get { return _IsPasswordRecovery; } set { _IsPasswordRecovery = value; } }
		#endregion
		#endregion
	}
}
