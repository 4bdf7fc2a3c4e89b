/*
 * Holds the state of the text-message code screen and reports each change through PropertyChanged
 * for binding. AllowNextMethod, IsUIElementVisible and the step text are computed, so the setters
 * of User, PasswordRecoverid and waitingForServer raise their notices or rebuild the text.
 * ApplyPluginSettings stores the settings and callback that PluginSettings and Callback return.
 * OnOKButtonClick raises EntryComplete to leave the screen. DoEvents lets queued dispatcher work
 * run in the middle of a long handler.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.SMS
{
    /// <summary>
    /// Shared state of the text-message code screen; derived classes supply the commands, the
    /// sending and the error display.
    /// </summary>
    public abstract class SMSViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        public static readonly string INVALID_SMS = "Invalid code entered. Please try again.";

        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        protected string _sms = string.Empty;
        protected string _userMessage = string.Empty;
        protected string _progressIndicatorMsg = string.Empty;
        /// <summary>
        /// Empty means a sign-in. Any non-blank value puts the screen in password recovery, which
        /// drops the step count from the progress text and turns AllowNextMethod off.
        /// </summary>
        protected string _passwordRecoverId = string.Empty;
        protected bool _waitingForServer;

        public SMSViewModelBase()
        {
            // The subclass's override runs here, before the subclass's own constructor body, so it
            // cannot rely on state that body sets.
            CreateCommandButtons();
        }

        public ICommand OKCommand { get; protected set; }
        public ICommand SendAgainCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }

        public ISettings PluginSettings => _pluginSettings;
        public ICallback Callback => _callback;
        public string DisplayPlatform { get; set; }
        public int AuthenticationResult { get; set; }
        public bool SMSAuthResponse { get; set; }

        public IUser User
        {
            get { return _user; }
            set
            {
                // A notice goes out only when a different user is set; setting the same user again
                // does nothing.
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                    OnPropertyChanged("AllowNextMethod");
                    // Rebuilds the step text for the new user.
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                    // Lets the subclass refresh its command states for the new user.
                    OnButtonStateChange();
                }
            }
        }

        public string SMS
        {
            get { return _sms; }
            set
            {
                if (_sms != value)
                {
                    _sms = value;
                    OnPropertyChanged("SMS");
                    // Every code change goes to the subclass, which can then enable or disable its
                    // commands for the new code.
                    OnButtonStateChange();
                }
            }
        }

        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                // There is no equality check: setting the same text notifies again. The
                // SMSAuthResponse binding is refreshed together with the message.
                _userMessage = value;
                OnPropertyChanged("UserMessage");
                OnPropertyChanged("SMSAuthResponse");
            }
        }

        /// <summary>
        /// The assigned value is ignored: "Step 2 of 3: SMS Authentication" while several methods
        /// are required outside password recovery, otherwise "SMS Authentication".
        /// </summary>
        public string ProgressIndicatorMsg
        {
            get { return _progressIndicatorMsg; }
            set
            {
                _progressIndicatorMsg = "SMS Authentication";
                if (_user != null && _user.AuthMethodCount > 1 && string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
                    // Example: AuthMethodCount 3 with one method already in AuthenticatedWith
                    // gives "Step 2 of 3: SMS Authentication".
                    _progressIndicatorMsg = $"Step {_user.AuthenticatedWith.Count + 1} of {_user.AuthMethodCount}: " + _progressIndicatorMsg;
                }
                OnPropertyChanged("ProgressIndicatorMsg");
            }
        }

        public string PasswordRecoverid
        {
            get { return _passwordRecoverId; }
            set
            {
                // Reassigning the text rebuilds it, because entering or leaving recovery changes
                // whether the step count is shown.
                if (_passwordRecoverId != value)
                {
                    _passwordRecoverId = value;
                    OnPropertyChanged("PasswordRecoverid");
                    OnPropertyChanged("AllowNextMethod");
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }
            }
        }

        public bool waitingForServer
        {
            get { return _waitingForServer; }
            set
            {
                // Only a real change notifies, and the two computed properties that depend on the
                // flag are re-raised with it.
                if (_waitingForServer != value)
                {
                    _waitingForServer = value;
                    OnPropertyChanged("waitingForServer");
                    OnPropertyChanged("AllowNextMethod");
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        /// <summary>
        /// The screen's elements are visible only while no server call is pending.
        /// </summary>
        public bool IsUIElementVisible => !waitingForServer;

        /// <summary>
        /// True only with a known user who has more than one policy, outside recovery and while no
        /// call is pending. The null check on AuthPolicies comes before Count, so Count is never
        /// read on null.
        /// </summary>
        public bool AllowNextMethod => _user != null && _user.AuthPolicies != null && string.IsNullOrWhiteSpace(PasswordRecoverid) && !waitingForServer && _user.AuthPolicies.Count > 1;

        /// <summary>
        /// Tells the user where the code went: all but the last four characters of the number are
        /// hidden. Without a number the message is left as it is.
        /// </summary>
        public void ShowMobileNumber()
        {
            string number = _user?.MobileNumber;
            // A number of four characters or fewer is not shown, so the message stays unchanged.
            if (!string.IsNullOrEmpty(number) && number.Length > 4)
            {
                // Example: "0123456789" has 10 characters, so the message gets 6 stars and then
                // "6789".
                UserMessage = "A code has been sent to " + new string('*', number.Length - 4) + number.Substring(number.Length - 4);
            }
        }

        public abstract bool SendSMS(ISettings pluginSettings, ICallback callback);

        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);

        public event EventHandler EntryComplete;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnOKButtonClick()
        {
            EntryComplete?.Invoke(this, new EventArgs());
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Dispatcher callback for DoEvents: clearing Continue ends the nested frame, so PushFrame
        /// returns.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        public void DoEvents()
        {
            // Queues ExitFrame at Background priority and pumps a nested message loop until it
            // runs. Queued work of higher priority, such as input and rendering, is handled first.
            // The call blocks until then.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
