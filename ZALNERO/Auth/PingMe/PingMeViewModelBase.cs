using System;
using System.Linq;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System.Dynamic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Threading;
using System.Windows;
using ZALNERO.Auth.PingMe.Properties;

namespace ZALNERO.Auth.PingMe
{
     public abstract class PingMeViewModelBase : INotifyPropertyChanged ,IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        /// <summary>
        /// Falls back to an empty message when the resource is missing.
        /// </summary>
        public static string INVALID_PINGME = Resources.AuthenticationFailedMessage ?? "";
        public ICommand CancelCommand { get; protected set; } 
        public ICommand RetryCommand { get; protected set; } 
        public void CancelVerify()
        {
            _cancelled = true;
            // Does nothing before the first verification has created the API.
            API?.CancelVerify();
        }

        /// <summary>
        /// Property to indicate if Indeterminate progress indicator is showing.
        /// </summary>
        public bool PerformAnimation
        {
            get => _PerformAnimation;
            set
            {
                // IsUIElementVisible is derived from this flag, so both notifications are raised.
                if (_PerformAnimation != value)
                {
                    _PerformAnimation = value;
                    OnPropertyChanged("PerformAnimation");
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        /// <summary>
        /// Property to indicate if ele visible.
        /// </summary>        
        public bool IsUIElementVisible
        {
            get { return !PerformAnimation; }
        }
                
        /// <summary>
        /// Plugin settings (address of MyID server, policy set)
        /// </summary>
        public ISettings PluginSettings => _pluginSettings;

        /// <summary>
        /// IVMAuthenticationResult provides Callback so View can update App when View unloaded.
        /// </summary>
        public ICallback Callback => _callback;

        /// <summary>
        /// On OK button click
        /// </summary>
        public void OnOKButtonClick()
        {
            //Notify MainWindow PageViewModel navigation is needed
            EntryComplete?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Event that is raised when authentication is completed
        /// </summary>
        public event EventHandler EntryComplete;
        protected string _username = string.Empty;
        protected string _progressIndicatorMsg = string.Empty;
        protected string _PasswordRecoverid = string.Empty;
        /// <summary>
        /// The abstract CreateCommandButtons runs here, before any derived constructor body, so
        /// derived fields set in that constructor are still unset.
        /// </summary>
        public PingMeViewModelBase()
        {
            ProgressIndicatorMsg = string.Empty;
            CreateCommandButtons();
        }
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);

        /// <summary>
        /// User interface binds to IVMUser.User to obtain user information to be presented in Authentication module screen.
        /// </summary>
        public IUser User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    // The progress text is reassigned because the step number depends on the new
                    // user.
                    UserMessage = "Pinging " + _user.UserDisplayName;
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                    OnPropertyChanged("User");
                    OnPropertyChanged("AllowNextMethod");
                    DoEvents();
                }
            }
        }

        /// <summary>
        /// The Password recovery ID
        /// </summary>
        public string PasswordRecoverid
        {
            get { return _PasswordRecoverid; }
            set 
            { 
                if (_PasswordRecoverid != value)
                {
                    _PasswordRecoverid = value;
                    OnPropertyChanged("IsPasswordRecovery");                    
                    OnPropertyChanged("AllowNextMethod");
                    // The value is ignored; the setter rebuilds the text, which changes when a
                    // recovery ID is set.
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }

            }
        }

        /// <summary>
        /// To display a progress indicator(yellow box area) in MyID Authentication screen with text such as "Step 2 of 3 : MobileApp Authentication".  
        /// </summary>
        public string ProgressIndicatorMsg
        {
            get
            {
                return _progressIndicatorMsg;

            }
            set
            {
                // Step numbering appears only for multi-method sign-in outside password recovery.
                // Example: one method done out of 3 gives "Step 2 of 3".
                if (_user != null && _user.AuthMethodCount > 1  && string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
                    int step = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = $"Step {step} of {_user.AuthMethodCount} : MobileApp Authentication";
                }
                else
                {
                    _progressIndicatorMsg = "MobileApp Authentication";
                }
                OnPropertyChanged("ProgressIndicatorMsg");
            }
        }

        /// <summary>
        /// Returns true while settings, callback or user are missing, or while a round is running,
        /// so the caller keeps ticking. Returns false once one verification round has finished.
        /// </summary>
        protected bool OnTimerTick()
        {
            if (!_authenticationStarted && Initialized())
            {
                bool response = false;
                bool waitingForServer = true;
                string errorFromServer = string.Empty;
                // The server call runs on a worker thread while this thread pumps dispatcher
                // messages every 100 ms, so the UI stays responsive while this method blocks.
                Task.Run(async () =>
                {
                    try
                    {
                        IRapidIdentityAPI server = new ZALNERO.RapidIdentityAPI.Factory(_pluginSettings).NewServerInstance();
                        server.Initialize(_pluginSettings);
                        API = server.GetPingMeAPI() as IPingMeAPI;
                        // Set before the call so overlapping ticks do not start a second verification.
                        _authenticationStarted = true;
                        waitingForServer = true;
                        response = API.VerifyUser(_user, _pluginSettings);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));                        
                        waitingForServer = false;
                    }
                    catch (Exception ex)
                    {
                        errorFromServer = ex.Message;
                        // This match is case-sensitive.
                        if (ex.Message.IndexOf("timeout") >= 0)
                        {
                            AuthenticationResult = (int)Interfaces.AuthenticationResult.TimedOut;
                        }
                        waitingForServer = false;
                    }
                });
                while (waitingForServer)
                {
                    DoEvents();
                    Thread.Sleep(100);
                }
                // A cancelled round keeps the cancel's result and raises nothing more.
                if (_cancelled)
                {
                    return false;
                }

                // After an exception, response stays false, so the server message is followed by
                // the generic failure message.
                if (!string.IsNullOrEmpty(errorFromServer))
                {
                    ShowErrorToUser(errorFromServer, false);
                }
                if (response)
                {
                    // 0 means verified and 1 means rejected.
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;

                    // Raises EntryComplete so the host screen can move on.
                    OnOKButtonClick();
                }
                else
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                    PerformAnimation = false;
                    ShowErrorToUser( INVALID_PINGME, true );
                }
                // Cleared so a later tick can start a new attempt.
                _authenticationStarted = false;
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The argument must be the DispatcherFrame passed by DoEvents.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        /// <summary>
        /// Returns after the current thread's dispatcher has run all queued work above Background
        /// priority, such as input and rendering.
        /// </summary>
        public void DoEvents()
        {
            // dispatcher -
            //   push new DispatcherFrame onto the Dispatcher to make it block on PushFrame method call
            //   with flag to continue while DispatcherFrame.Continue property is true
            // m_ExitFrameOperation -
            //   is to set DispatcherFrame.Continue to false when an operation posted to the Dispatcher queue is executed
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame); // this will block until DispatcherFrame.Continue set to false
        }

        /// <summary>
        /// Check that all imported objects have been initialized.
        /// </summary>
        private bool Initialized()
        {
            // Settings and callback come from ApplyPluginSettings, and the user comes from the
            // User setter.
            return _pluginSettings != null && _callback != null && _user != null;
        }

        /// <summary>
        /// String to show to user on UI
        /// </summary>
        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                if (_userMessage != value)
                {
                    _userMessage = value;
                    OnPropertyChanged("UserMessage");
                }
            }
        }
        /// <summary>
        /// Indicates if authentication was successful or not.
        /// </summary>
        public int AuthenticationResult
        {
            get;
            set;
        }
        /// <summary>
        /// Raises PropertyChanged for the given property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Applies plugin settings from workstation configuration
        /// </summary>
        /// <param name="pluginSettings"></param>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }
        /// <summary>
        /// Gets or sets the platform string to display.
        /// </summary>
        public string DisplayPlatform
        {
            get;set;
        }
       
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public bool AllowNextMethod
        {
            get
            {
                // True only when the user has more than one policy and no password recovery is in
                // progress.
                return (_user?.AuthPolicies != null
                  && string.IsNullOrWhiteSpace(PasswordRecoverid) && _user.AuthPolicies.Count > 1);

            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        protected string _userMessage;
        protected string _remainingAttemptsMessage;
        protected int _attempts;
        /// <summary>
        /// Indicates that verification with the server is in progress.
        /// </summary>  
        protected bool _authenticationStarted = false;
        private bool _cancelled;
        private bool _PerformAnimation;
        IPingMeAPI API;
    }
}
