/*
 * A base view model for the Duo SMS passcode step holds the entered code, the current user and the
 * plugin settings, and raises PropertyChanged so bound controls refresh. Derived classes supply
 * the commands, the button-state logic and the error display through the abstract members. The
 * static Device, Number and SMSNextCode values are shared by every instance and must be set before
 * ApplyPluginSettings runs, since it builds the prompt from them. DoEvents lets a caller flush
 * pending WPF dispatcher work while staying on the UI thread.
 */
using System;
using System.Windows.Input;
using ZALNERO.Interfaces;
using System.ComponentModel;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Auth.Duo
{
    public abstract class SmsViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        protected string _Sms = string.Empty;
        protected IUser _user;

        protected ISettings _pluginSettings;
        protected ICallback _callback;
        public ISettings PluginSettings { get { return _pluginSettings; } }
        public ICallback Callback { get { return _callback; } }

        private string _userMessage;
        protected string _progressIndicatorMsg = string.Empty;
        /// <summary>
        /// Backing field for waitingForServer.
        /// </summary>
        public bool _smsspin = false;
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        protected abstract void ShowErrorToUser(string error);
        public static String INVALID_SMS = "Invalid SMS entered. Please try again";

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EntryComplete;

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
                    // Reassigning through the setter rebuilds the step text from the new user,
                    // because the setter ignores the value it is given.
                    ProgressIndicatorMsg = _progressIndicatorMsg;    //refresh progress indicator

                    OnButtonStateChange();
                }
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
                // For example, AuthMethodCount 3 with one entry in AuthenticatedWith gives "Step 2
                // of 3 : Duo SMS Authentication"; a single method or password recovery gives the
                // plain title.
                if (_user != null && _user.AuthMethodCount > 1 && DuoViewModelBase.IsPasswordRecovery == false)
                {
                    int step = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = string.Format("Step {0} of {1} : Duo SMS Authentication", step, _user.AuthMethodCount);
                }
                else
                {
                    _progressIndicatorMsg = "Duo SMS Authentication";
                }
                OnPropertyChanged("ProgressIndicatorMsg");
            }
        }
        public ICommand SmsOkCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }
        public ICommand SendAgainCommand { get; protected set; }

        /// <summary>
        /// Nothing is raised when there are no subscribers.
        /// </summary>
        public void OnOKButtonClick()
        {
            if (EntryComplete != null)
            {
                EntryComplete(this, new EventArgs());
            }
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// CreateCommandButtons is virtual, so the override runs before the derived constructor
        /// body; it must not rely on fields that body sets.
        /// </summary>
        public SmsViewModelBase()
        {
            UserMessage = string.Empty;
            CreateCommandButtons();
        }

        public string Sms
        {
            get { return _Sms; }
            set
            {
                if (_Sms != value)
                {
                    _Sms = value;
                    OnPropertyChanged("Sms");
                    OnButtonStateChange();
                }
            }
        }
        public bool waitingForServer
        {
            get
            {
                return _smsspin;
            }
            set
            {
                if (_smsspin != value)
                {
                    _smsspin = value;
                    OnPropertyChanged("waitingForServer");
                    // IsUIElementVisible is derived from this flag, so its change is announced
                    // here too.
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }
        public bool IsUIElementVisible { get { return !waitingForServer; } }
        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                _userMessage = value;
                OnPropertyChanged("UserMessage");
                // SmsAuthResponse has no notification of its own, so bindings to it refresh only
                // when UserMessage is set.
                OnPropertyChanged("SmsAuthResponse");
            }
        }

        public int AuthenticationResult { get; set; }

        /// <summary>
        /// Reads the static Number and SMSNextCode, so those must be assigned before this call.
        /// </summary>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;

            SmsAuthResponse = true;

            string deviceNumber = GetDisplayNumber(Number);

            // A non-null SMSNextCode means several codes were sent, and the user is told which
            // leading value to look for.
            if(SMSNextCode != null)
            {
                UserMessage = String.Format("Multiple passcodes have been sent to {0}. Please enter a passcode that starts with {1}", deviceNumber, SMSNextCode.Value);
            }
            else
            {
                UserMessage = "A code has been sent to " + deviceNumber;
            }
        }
        public string DisplayPlatform { get; set; }

        /// <summary>
        /// These statics are shared by every instance, so a value set for one authentication
        /// persists into the next.
        /// </summary>
        public static string Device { get; set; }
        public static string Number { get; set; }
        public static int? SMSNextCode { get; set; }

        

        public bool SmsAuthResponse { get; set; } = false;

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }
        /// <summary>
        /// The prefix is always six asterisks whatever the number's length, followed by Right(4) of
        /// the number after RemoveSpecialCharacters.
        /// </summary>
        public static string GetDisplayNumber(string number)
        {
            return new string('*', 6) + Extensions.RemoveSpecialCharacters(number).Right(4);
        }
        /// <summary>
        /// Runs as the queued background callback; clearing Continue makes PushFrame in DoEvents
        /// return.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }
        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // At Background priority this callback runs only after higher-priority pending work,
            // such as rendering, has been processed.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
