/*
 * Holds the user, plugin settings and callback for the Duo enrollment screen, and leaves command
 * creation, error display and button state to subclasses. Setting a new User raises its change
 * notification and then calls OnButtonStateChange, so the subclass can re-evaluate its buttons
 * against the new user. OnOKButtonClick raises EntryComplete for the host.
 */
using System;
using System.ComponentModel;
using ZALNERO.Interfaces;
using System.Windows.Input;
using ZALNERO.Auth.Duo.Properties;

namespace ZALNERO.Auth.Duo
{
	public abstract class DuoEnrollmentViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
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

		#region Duo Push View parameter binding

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
					OnButtonStateChange();
				}
			}
		}
		public string DisplayPlatform { get; set; }

		#region AuthenticationResult
		private int _authenticationResult;
		public int AuthenticationResult { get { return _authenticationResult; } set { _authenticationResult = value; } }
		#endregion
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

		protected abstract void OnButtonStateChange();

		/// <summary>
		/// The abstract CreateCommandButtons runs before any subclass constructor body, so
		/// EnrollCommand and EnrollCancelCommand must be built without relying on state set there.
		/// </summary>
		public DuoEnrollmentViewModelBase()
		{
			CreateCommandButtons();
		}
		protected abstract void CreateCommandButtons();

		public ICommand EnrollCommand { get; protected set; }

		public ICommand EnrollCancelCommand { get; protected set; }

		public void OnOKButtonClick()
		{
			if (EntryComplete != null)
				EntryComplete(this, new EventArgs());
		}

		protected abstract void ShowErrorToUser(string error);
		#region IVMCancelLogin
		/// <summary>
		/// Does nothing while API is null.
		/// </summary>
		public void CancelVerify()
		{
			if (API != null)
				API.CancelVerify();
		}
		#endregion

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
		#endregion
	}
}
