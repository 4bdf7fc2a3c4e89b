/*
 * Sends a single Duo push request for a user and reports the outcome to the host. A timer is
 * expected to call OnTimerTick with the chosen device. It returns true, so it is requeued, until
 * settings, callback and user are present. It then runs the request on a worker thread while
 * pumping the dispatcher, and returns false. The outcome goes to AuthenticationResult and
 * EntryComplete is raised, unless CancelVerify set the cancelled flag during the wait. Progress
 * text is derived from the user's method counts and the password recovery flag on
 * DuoViewModelBase.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using ZALNERO.Auth.Duo.Properties;

namespace ZALNERO.Auth.Duo
{
	public abstract class DuoPushViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
	{
		protected IUser _user;
		protected ISettings _pluginSettings;
		protected ICallback _callback;
		protected string _userMessage;
		protected abstract void CreateCommandButtons();
		protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);
		protected abstract void OnButtonStateChange();
		#region CreateCommand
		public ICommand PushCancelButtonCommand { get; protected set; }
		public ICommand RetryCommand { get; protected set; }
		public ICommand PasswordButtonCommand { get; protected set; }

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
		private IDuoAPI API;

		#region IVMCancelLogin
		/// <summary>
		/// Sets the flag first, so the waiting tick stops even if the API does not exist yet, and
		/// then cancels the request in flight if there is one.
		/// </summary>
		public void CancelVerify()
		{
			_cancelled = true;
			if (API != null)
				API.CancelVerify();
		}
		#endregion
		#region To maintain Push authentication
		/// <summary>
		/// Set on the worker thread once the API exists; while it is true, later ticks skip the
		/// request and only return true.
		/// </summary>
		protected bool _authenticationStarted;
		private bool _cancelled;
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

		#region Duo Push View parameter binding
		/// <summary>
		/// ProgressIndicatorMsg ignores the assigned value, so this only sets the initial text, the
		/// plain Duo Push Authentication, because no user is set yet. CreateCommandButtons then
		/// runs before any subclass constructor body.
		/// </summary>
		public DuoPushViewModelBase()
		{
			ProgressIndicatorMsg = string.Empty;
			CreateCommandButtons();
		}

		public IUser User
		{
			get { return _user; }
			// Expects a non-null user, since its display name is read. Re-assigning
			// ProgressIndicatorMsg recomputes the step text for the new user, and DoEvents lets
			// the bindings redraw before the caller continues.
			set
			{
				if (_user != value)
				{
					_user = value;
					UserMessage = "Pushed request to " + _user.UserDisplayName;
					ProgressIndicatorMsg = _progressIndicatorMsg;
					OnPropertyChanged("User");
					DoEvents();
				}
			}
		}
		public string ProgressIndicatorMsg
		{
			get { return _progressIndicatorMsg; }
			// The assigned value is ignored and the text is rebuilt from the user. For example,
			// AuthMethodCount 3 with one entry in AuthenticatedWith gives Step 2 of 3 : Duo Push
			// Authentication. During password recovery, or with one method, the text is the plain
			// title.
			set
			{
				if (_user != null && _user.AuthMethodCount > 1 && !DuoViewModelBase.IsPasswordRecovery)
				{
					var authenticatedWith = _user.AuthenticatedWith.Count + 1;
					_progressIndicatorMsg = string.Format("Step {0} of {1} : Duo Push Authentication", authenticatedWith, _user.AuthMethodCount);
				}
				else
				{
					_progressIndicatorMsg = "Duo Push Authentication";
				}
				OnPropertyChanged("ProgressIndicatorMsg");
			}
		}
		public static string Device { get; set; }
		#endregion

		#region Timer logic
		protected bool OnTimerTick(string selectedDevice)
		{

			if (!_authenticationStarted && Initialized())
			{

				var result = false;
				bool waitingForServer = true;
				string errorFromServer = string.Empty;

				// The Duo call blocks; running it on the thread pool leaves this thread free to
				// pump the dispatcher below.
				Task.Run(async () =>
				{
					try
					{
						IRapidIdentityAPI api = new RapidIdentityAPI.Factory(_pluginSettings).NewServerInstance();
						api.Initialize(_pluginSettings);
						API = api.GetDuoAPI() as IDuoAPI;
						// Set before the request is sent, so later ticks do not start a second
						// push.
						_authenticationStarted = true;
						waitingForServer = true;
						var request = new DuoAuthRequest()
						{
							device = selectedDevice,
							factor = "push",
							target = _user.UserID
						};

						result = API.DuoAuth(request, _user, _pluginSettings);

						await Task.Delay(TimeSpan.FromMilliseconds(10));

						waitingForServer = false;
					}
					catch (Exception ex)
					{
						errorFromServer = ex.Message;

						if (ex.Message.IndexOf("timeout") > 0)
							AuthenticationResult= (int)Interfaces.AuthenticationResult.TimedOut;
						waitingForServer = false;
					}
				}
				);

				// Each pass processes pending dispatcher work and then sleeps 100 ms, so the
				// outcome is picked up about 100 ms at most after the worker finishes.
				while (waitingForServer)
				{
					DoEvents();
					Thread.Sleep(100);
				}

				// A cancelled push keeps the cancel's result and raises nothing more.
				if (_cancelled)
					return false;

				if (!string.IsNullOrEmpty(errorFromServer))
					ShowErrorToUser(errorFromServer);

				if (result)
				{
					AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
					OnOKButtonClick();
				}
				else
				{
					AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
					// The animation is stopped before the error is shown; the success path leaves
					// it as it is.
					PerformAnimation = false;
					ShowErrorToUser("Authentication failed", true);
					OnOKButtonClick();
				}

				return false;         // stop the timer; this is a one shot logic   
			}

			// requeue the timer   
			return true;
		}

		/// <summary>
		/// Setting Continue to false makes PushFrame return, which ends the nested loop started by
		/// DoEvents.
		/// </summary>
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
		#endregion

		/// <summary>
		/// Settings and callback come from ApplyPluginSettings and the user from the User setter,
		/// in either order.
		/// </summary>
		private bool Initialized()
		{
			return _pluginSettings != null && _callback != null && _user != null;
		}

		#region INotifyPropertyChanged implementation

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
		#region User custom messages
		#region UserMessage 
		public string UserMessage { get { return _userMessage; } set { if (_userMessage != value) { _userMessage = value; OnPropertyChanged("UserMessage"); } } }
		#endregion

		#region AuthenticationResult
		private int _authenticationResult;
		public int AuthenticationResult { get { return _authenticationResult; } set { _authenticationResult = value; } }

		#endregion
		#endregion
		#region IVMSetPluginSettings
		public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
		{
			_pluginSettings = pluginSettings;
			_callback = callback;
		}
		#endregion
		public string DisplayPlatform { get; set; }
		#region IVMSetPluginSettings
		/// <summary>
		/// Both policy arguments are ignored.
		/// </summary>
		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}
		#endregion       
	}
}
