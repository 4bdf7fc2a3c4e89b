/*
 * Base view model for entering a Duo passcode. It binds the passcode, a spinner flag with its
 * inverse IsUIElementVisible, the user message and the progress text. The OK and Cancel commands,
 * the error display and the button state are left to subclasses. OnButtonStateChange is called
 * whenever User or Passcode changes, so a subclass can re-evaluate its buttons. OnOKButtonClick
 * raises EntryComplete for the host.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using ZALNERO.Auth.Duo.Properties;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZALNERO.Auth.Duo
{
	public abstract class PasscodeViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
	{
		protected IUser _user;
		protected ISettings _pluginSettings;
		protected ICallback _callback;
		private string _userMessage;
		/// <summary>
		/// Backing field of waitingForServer; writing it directly skips the change notifications
		/// for the spinner and IsUIElementVisible.
		/// </summary>
		public bool _passcodespin;
		public static string INVALID_PASSCODE = "Invalid passcode entered. Please try again";
		protected abstract void CreateCommandButtons();

		protected abstract void OnButtonStateChange();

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

		#region INotifyPropertyChanged implementation
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		public event EventHandler EntryComplete;

		#region Record progress indicator msg for the class and its subclasses
		protected string _progressIndicatorMsg = string.Empty;
		#endregion

		#region DUO Passcode View parameter binding
		//User object
		public IUser User
		{
			get
			{
				return _user;
			}
			set
			{
				// A null user is accepted here because the progress setter checks for it. The
				// progress text is recomputed before subclasses are told to refresh their buttons.
				if (_user != value)
				{
					_user = value;
					OnPropertyChanged("User");
					ProgressIndicatorMsg = _progressIndicatorMsg;
					OnButtonStateChange();
				}
			}
		}

		public string ProgressIndicatorMsg
		{
			get { return _progressIndicatorMsg; }
			// The assigned value is ignored. For example, AuthMethodCount 2 with nothing in
			// AuthenticatedWith gives Step 1 of 2 : Duo Passcode Authentication. During password
			// recovery, or with one method, the text is the plain title.
			set
			{
				if (_user != null && _user.AuthMethodCount > 1 && !DuoViewModelBase.IsPasswordRecovery)
				{
					var authenticatedWith = _user.AuthenticatedWith.Count + 1;
					_progressIndicatorMsg = string.Format("Step {0} of {1} : Duo Passcode Authentication", authenticatedWith, _user.AuthMethodCount);
				}
				else
				{
					_progressIndicatorMsg = "Duo Passcode Authentication";
				}
				OnPropertyChanged("ProgressIndicatorMsg");
			}
		}
		#region private object to hold the state of the variables.
		/// <summary>
		/// A changed Passcode notifies the binding and then calls OnButtonStateChange.
		/// </summary>
		protected string _Passcode = string.Empty;
		/// <summary>
		/// This is bound to the Passcode box in Passcode Auth.
		/// </summary>
		public string Passcode { get { return _Passcode; } set { if (_Passcode != value) { _Passcode = value; OnPropertyChanged("Passcode"); OnButtonStateChange(); } } }
		
		#endregion

		#region waiting for server
		//To persist UI loading spinner until its authenticated
		public bool waitingForServer { get { return _passcodespin; } set { if (_passcodespin != value) { _passcodespin = value; OnPropertyChanged("waitingForServer"); OnPropertyChanged("IsUIElementVisible"); } } }
		#endregion

		//message display area
		public bool IsUIElementVisible { get { return !(waitingForServer); } }

		//commands
		public ICommand OKCommand { get; protected set; }

		public ICommand CancelCommand { get; protected set; }

		public void OnOKButtonClick()
		{
			if (EntryComplete != null)
				EntryComplete(this, new EventArgs());
		}

		/// <summary>
		/// Unlike the other setters, this one notifies even when the value is unchanged.
		/// </summary>
		public string UserMessage { get { return _userMessage; } set { _userMessage = value; OnPropertyChanged("UserMessage"); } }
		#endregion

		/// <summary>
		/// UserMessage is cleared before CreateCommandButtons, which runs before any subclass
		/// constructor body.
		/// </summary>
		public PasscodeViewModelBase()
		{
			UserMessage = string.Empty;
			CreateCommandButtons();
		}

		protected abstract void ShowErrorToUser(string error);

		#region AuthenticationResult
		private int _authenticationResult;
		public int AuthenticationResult { get { return _authenticationResult; } set { _authenticationResult = value; } }

		#endregion
		#region IVMSetPluginSettings
		public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
		{
			_pluginSettings = pluginSettings;
			_callback = callback;
		}

		public string DisplayPlatform { get; set; }

		/// <summary>
		/// Both policy arguments are ignored.
		/// </summary>
		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}
		#endregion
		public object ExitFrame(object f)
		{
			((DispatcherFrame)f).Continue = false;
			return null; // Stop operation and exit Dispatcher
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
	}
}
