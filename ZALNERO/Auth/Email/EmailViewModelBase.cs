/*
 * Abstract view model for an email-code authentication step that raises change notifications for a
 * bound view. Derived classes supply the command buttons, the button-state logic, error display
 * and the actual email sending. The base class holds the user, plus the plugin settings and
 * callback passed to ApplyPluginSettings. Setting User, EmailCode or PasswordRecoverId refreshes
 * the messages, the derived button state and the AllowNextMethod flag. OnOKButtonClick reports
 * that entry is complete through EntryComplete.
 */
using ZALNERO.Interfaces;
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows.Input;

namespace ZALNERO.Auth.Email
{
    using System.Windows.Threading;

    public abstract class EmailViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        public static readonly string INVALID_EMAIL = "Invalid code entered. Please try again.";

        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;

        protected string _emailCode = string.Empty;
        protected string _userMessage = string.Empty;
        protected string _progressIndicatorMsg = string.Empty;
        protected string _passwordRecoverId = string.Empty;
        protected bool _isEmailSpinnerEnabled = false;

        /// <summary>
        /// CreateCommandButtons runs inside the base constructor, before the derived constructor
        /// body, so it can rely only on state set by field initializers.
        /// </summary>
        public EmailViewModelBase()
        {
            UserMessage = string.Empty;
            CreateCommandButtons();
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public ICommand OKCommand { get; protected set; }

        public ICommand SendAgainCommand { get; protected set; }

        public ICommand CancelCommand { get; protected set; }

        public IUser User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;

                    OnPropertyChanged("User");
                    // AllowNextMethod depends on the user's policies, so the view is told to
                    // re-read it too.
                    OnPropertyChanged("AllowNextMethod");

                    // Reassigning the current values re-runs their setters: UserMessage notifies
                    // again, and ProgressIndicatorMsg rebuilds its step prefix for the new user.
                    UserMessage = _userMessage;
                    ProgressIndicatorMsg = _progressIndicatorMsg;

                    OnButtonStateChange();
                }
            }
        }

        public ISettings PluginSettings
        {
            get { return _pluginSettings; }
        }

        public ICallback Callback
        {
            get { return _callback; }
        }

        public bool WaitingForServer
        {
            get
            {
                return _isEmailSpinnerEnabled;
            }
            set
            {
                if (_isEmailSpinnerEnabled != value)
                {
                    _isEmailSpinnerEnabled = value;

                    // IsUIElementVisible and AllowNextMethod are both derived from this flag, so
                    // they are notified along with it.
                    OnPropertyChanged("WaitingForServer");
                    OnPropertyChanged("AllowNextMethod");
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        public bool IsUIElementVisible
        {
            get
            {
                return !WaitingForServer;
            }
        }

        public string EmailCode
        {
            get
            {
                return _emailCode;
            }
            set
            {
                if (_emailCode != value)
                {
                    _emailCode = value;

                    OnPropertyChanged("EmailCode");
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
            set
            {
                // There is no equality check, so assigning the same text still refreshes the view;
                // EmailAuthResponse is notified, but its value is not changed here.
                _userMessage = value;
                OnPropertyChanged("UserMessage");
                OnPropertyChanged("EmailAuthResponse");
            }
        }

        public string ProgressIndicatorMsg
        {
            get
            {
                return _progressIndicatorMsg;
            }
            set
            {
                // The incoming value is ignored and the text is always rebuilt from user state, so
                // any assignment acts as a refresh. With several methods and no recovery id, the
                // step is the number of completed methods plus one: AuthMethodCount 3 with one
                // entry in AuthenticatedWith gives "Step 2 of 3: Email Authentication".
                _progressIndicatorMsg = "Email Authentication";
                if (_user != null && _user.AuthMethodCount > 1 && string.IsNullOrWhiteSpace(PasswordRecoverId))
                {
                    int step = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = $"Step {step} of {_user.AuthMethodCount}: " + _progressIndicatorMsg;
                }

                OnPropertyChanged("ProgressIndicatorMsg");
            }
        }

        public string PasswordRecoverId
        {
            get
            {
                return _passwordRecoverId;
            }
            set
            {
                if (_passwordRecoverId != value)
                {
                    _passwordRecoverId = value;

                    OnPropertyChanged("PasswordRecoverId");
                    OnPropertyChanged("AllowNextMethod");

                    // A recovery id drops the step prefix, so the message is rebuilt whenever the
                    // id changes.
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }
            }
        }

        public int AuthenticationResult { get; set; }

        public bool EmailAuthResponse { get; set; }

        public bool AllowNextMethod
        {
            // True only when a user with more than one policy is set, no password recovery is
            // under way and no server request is pending.
            get { return _user != null && _user.AuthPolicies != null && string.IsNullOrWhiteSpace(PasswordRecoverId) && !WaitingForServer && _user.AuthPolicies.Count > 1; }
        }

        public string DisplayPlatform { get; set; }

        public abstract bool SendEmail(ISettings pluginSettings, ICallback callback);

        public abstract bool UserPropertiesAvailable();

        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);

        public event System.EventHandler EntryComplete;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnOKButtonClick()
        {
            // Handlers run synchronously with empty event args; nothing happens when none are
            // attached.
            EntryComplete?.Invoke(this, new System.EventArgs());
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        public void DoEvents()
        {
            // ExitFrame is queued at Background priority and a nested loop is then pushed. Queued
            // work of higher priority runs first, and the loop returns once ExitFrame runs.
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), f);
            Dispatcher.PushFrame(f);
        }
    }
}
