/*
 * Base view model for the last step of Duo enrollment, which asks the server whether the user's
 * activation has completed and then reports the outcome. A timer is expected to call OnTimerTick.
 * OnTimerTick returns true, so it is requeued, until ApplyPluginSettings and the User setter have
 * supplied settings, callback and user. It then runs one status request on a worker thread while
 * pumping the dispatcher, stores success or failure in AuthenticationResult and raises
 * EntryComplete. On success it also deletes the user's QR image folder. Subclasses supply the
 * cancel command and the error display.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Auth.Duo.Properties;
using System.IO;

namespace ZALNERO.Auth.Duo
{
	public abstract class DuoEnrollmentFinalStepViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
	{
		protected IUser _user;
		protected ISettings _pluginSettings;
		protected ICallback _callback;

		private IDuoAPI API;
		private string _userMessage;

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

		#region Duo Enrollment Final parameter binding
		/// <summary>
		/// Static, so the enrollment identifiers, barcode URL and expiration values here are shared
		/// by every instance of this class and its subclasses rather than held per screen.
		/// </summary>
		public static string DuoUserId { get; set; }
		public static string ActivationCode { get; set; }
		public IUser User
		{
			get
			{
				return _user;
			}
			set
			{
				if (_user != value)
				{
					_user = value;
					OnPropertyChanged("User");
				}
			}
		}

		public static long Expiration { get; set; }


		public static string ExpirationMessage { get; set; }

		public static int ExpirationTime { get; set; }

		public string DisplayPlatform { get; set; }

		#region AuthenticationResult
		private int _authenticationResult;
		public int AuthenticationResult { get { return _authenticationResult; } set { _authenticationResult = value; } }

		#endregion

		public static string BarcodeUrl { get; set; }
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

		#region Timer logic
		/// <summary>
		/// Once Initialized holds, a single call performs the whole status check and returns false.
		/// The calling thread stays inside this method until the worker clears waitingForServer.
		/// </summary>
		protected bool OnTimerTick(string duoUserId, string activationCode)
		{

			if (Initialized())
			{
				// These locals are captured by the worker lambda; the worker writes them and the
				// code after the wait loop reads them.
				bool waitingForServer = true;
				var result = false;
				string errorFromServer = string.Empty;

				Task.Run(async () =>
				{
					try
					{
						// A fresh server instance and Duo API are built for each check; storing
						// the API in the field lets CancelVerify reach the request in flight.
						IRapidIdentityAPI api = new RapidIdentityAPI.Factory(_pluginSettings).NewServerInstance();
						api.Initialize(_pluginSettings);
						API = api.GetDuoAPI() as IDuoAPI;
						waitingForServer = true;
						var request = new DuoEnrollStatusRequest()
						{
							target = _user.UserID,
							duoUserId = duoUserId,
							activationCode = activationCode

						};

						result = API.DuoEnrollStatus(request, _pluginSettings);

						await Task.Delay(TimeSpan.FromMilliseconds(10));

						waitingForServer = false;
					}
					catch (Exception ex)
					{
						errorFromServer = ex.Message;
						if (ex.Message.IndexOf("timeout") > 0)
							_authenticationResult= (int)Interfaces.AuthenticationResult.TimedOut;
						waitingForServer = false;
					}
				}
				);

				// Pumps the dispatcher every 100 ms so bindings, rendering and input keep being
				// processed on this thread while the blocking status call runs on the worker.
				while (waitingForServer)
				{
					DoEvents();
					Thread.Sleep(100);
				}

				// A server error is shown first; because result stays false after an exception,
				// the failure branch then also shows the enrollment failed message.
				if (!string.IsNullOrEmpty(errorFromServer))
					ShowErrorToUser(errorFromServer);

				if (result)
				{
					AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
					// QR data is removed only after a confirmed enrollment, and before
					// EntryComplete is raised.
					CleanUserQRData();
					OnOKButtonClick();
				}
				else
				{
					// Both outcomes raise EntryComplete, so listeners must read
					// AuthenticationResult to tell them apart.
					AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
					ShowErrorToUser("Enrollment failed", true);
					OnOKButtonClick();
				}

				return false;         // stop the timer   
			}

			// requeue the timer   
			return true;
		}

		/// <summary>
		/// Makes at most three attempts to delete the folder DuoEnrollQRImages\&lt;UserID&gt; under
		/// the current directory, logging each failure. It deletes the first file found and then
		/// the folder; Directory.Delete without the recursive flag throws unless the folder is
		/// empty by then, and any exception counts as a failed attempt.
		/// </summary>
		private void CleanUserQRData()
		{
			var _log = (new RapidIdentityAPI.Factory(PluginSettings)).NewLogInstance();
			int iteration = 1;
			bool removed = false;
			while (iteration <= 3 && !removed)
			{
				try
				{
					string userEnrollDir = Directory.GetCurrentDirectory();
					userEnrollDir = userEnrollDir + "\\DuoEnrollQRImages\\" + User.UserID;
					if (Directory.Exists(userEnrollDir))
					{
						if (Directory.GetFiles(userEnrollDir).Length > 0)
							File.Delete(Directory.GetFiles(userEnrollDir)[0]);
						Directory.Delete(userEnrollDir);
					}
					// A folder that does not exist also counts as removed, so the loop ends at
					// once.
					removed = true;
				}
				catch (Exception ex)
				{
					iteration++;
					_log.Debug($"exception:Attempt no: {iteration} failed to remove QR code data" + ex.ToString());
				}
			}
		}

		/// <summary>
		/// Runs a nested message loop until the queued ExitFrame callback executes. Because that
		/// callback has Background priority, pending work of higher priority, such as input and
		/// rendering, is processed first.
		/// </summary>
		public void DoEvents()
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);

			Dispatcher.PushFrame(frame);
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
		#endregion

		/// <summary>
		/// CreateCommandButtons is abstract and runs here, before the subclass constructor body, so
		/// an override must not depend on state that body sets.
		/// </summary>
		public DuoEnrollmentFinalStepViewModelBase()
		{
			CreateCommandButtons();
		}
		protected abstract void CreateCommandButtons();

		public ICommand EnrollFinalCancelCommand { get; protected set; }

		public void OnOKButtonClick()
		{
			if (EntryComplete != null)
				EntryComplete(this, new EventArgs());
		}

		protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);
		#region IVMSetPluginSettings
		/// <summary>
		/// Both policy arguments are ignored.
		/// </summary>
		public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
		{
		}

		public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
		{
			_pluginSettings = pluginSettings;
			_callback = callback;
		}

		/// <summary>
		/// OnTimerTick waits on this check. Settings and callback come from ApplyPluginSettings and
		/// the user from the User setter, in either order.
		/// </summary>
		private bool Initialized()
		{
			return _pluginSettings != null && _callback != null && _user != null;
		}
		#endregion
		#region IVMCancelLogin
		/// <summary>
		/// Does nothing until a timer tick has created the Duo API.
		/// </summary>
		public void CancelVerify()
		{
			if (API != null)
				API.CancelVerify();
		}
		#endregion
	}
}
