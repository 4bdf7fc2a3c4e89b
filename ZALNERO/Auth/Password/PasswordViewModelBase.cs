/*
 * Abstract view model behind a password entry screen, raising property change notifications so a
 * bound view follows the user, password, progress text and busy state. Subclasses supply the
 * commands and button-state logic through abstract hooks, which the constructor and the User and
 * Password setters call. ApplyPluginSettings must run before either forgot-password path, since
 * both build a Factory from the stored settings, and the button path also passes on the stored
 * callback. OK clicks raise EntryComplete for the host. The forgot button launches a separately
 * loaded plugin, while IsForgotEnableForUser walks a three-step server exchange to decide whether
 * password help is offered.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Forgot = ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Password
{
    public abstract class PasswordViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        /// <summary>
        /// Failure message read from resources when the class is first used and shared by every
        /// instance.
        /// </summary>
        public static string INVALID_PASSWORD = Properties.Resources.AuthenticationFailedMessage;
        protected string _Password = String.Empty;
        protected IUser _user;
        protected string _progressIndicatorMsg = string.Empty;
        protected string _passwordTextboxContent = string.Empty;
        /// <summary>
        /// Settings and callback stay null until ApplyPluginSettings stores them.
        /// </summary>
        protected ISettings _pluginSettings;

        protected ICallback _callback;

        /// <summary>
        /// CreateCommandButtons is called from the base constructor, so the subclass override runs
        /// before the subclass constructor body and cannot rely on fields set there.
        /// </summary>
        public PasswordViewModelBase()
        {
            UserMessage = string.Empty;
            CreateCommandButtons();

        }

        public ISettings PluginSettings
        {
            get { return _pluginSettings; }
        }

        public ICallback Callback
        {
            get { return _callback; }
        }

        private string _userMessage;

        #region Implementation of INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Implementation of IVMUser

        public IUser User
        {
            get { return _user; }
            set
            {
                // Only a different instance triggers updates. Reassigning ProgressIndicatorMsg and
                // PasswordTextboxContent to their own current values hits those setters'
                // equal-value branches, which rebuild the step message and reset the textbox
                // prompt for the new user.
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                    OnPropertyChanged("AllowNextMethod");
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                    PasswordTextboxContent = _passwordTextboxContent;
                    OnButtonStateChange();
                }
            }
        }
        #endregion
        #region Implementation of IVMUserEvent

        public event EventHandler EntryComplete;

        public string ProgressIndicatorMsg
        {
            get { return _progressIndicatorMsg; }
            set
            {

                // A new value is stored as given; assigning the current value instead rebuilds the
                // step text when the user has several methods and the password buttons are hidden.
                if (_progressIndicatorMsg != value)
                {
                    _progressIndicatorMsg = value;
                }
                else if (_user != null && _user.AuthMethodCount > 1 && !DisplayPasswordRelatedButtons)
                {
                    // Example: one method already passed, AuthMethodCount 3, gives "Step 2 of 3 :
                    // Password Authentication".
                    int currentStep = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = String.Format("Step {0} of {1} : Password Authentication", currentStep, _user.AuthMethodCount);
                }
                // Raised on every assignment, even when nothing changed, so the view always
                // refreshes.
                OnPropertyChanged("ProgressIndicatorMsg");
            }
        }

        public string PasswordTextboxContent
        {
            get { return _passwordTextboxContent; }
            set
            {
                // Assigning the value already held resets the prompt to "Enter Password" rather
                // than leaving it unchanged.
                if (_passwordTextboxContent != value)
                {
                    _passwordTextboxContent = value;
                }
                else
                {
                    _passwordTextboxContent = "Enter Password";
                }
                OnPropertyChanged("PasswordTextboxContent");
            }
        }
        public bool _ishelptextvisiible;
        public bool _passwordspin;
        public bool IsHelpTextVisiible
        {
            get { return _ishelptextvisiible; }
            set
            {
                if (_ishelptextvisiible != value)
                {
                    _ishelptextvisiible = value;
                    OnPropertyChanged("IsHelpTextVisiible");
                }
            }
        }
        public bool waitingForServer
        {
            get { return _passwordspin; }
            set
            {
                // IsUIElementVisible and AllowNextMethod both derive from this flag, so their
                // notifications are raised here too.
                if (_passwordspin != value)
                {
                    _passwordspin = value;
                    OnPropertyChanged("waitingForServer");
                    OnPropertyChanged("IsUIElementVisible");
                    OnPropertyChanged("AllowNextMethod");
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
                    // Lets the subclass enable or disable buttons on every password change.
                    OnButtonStateChange();
                }
            }
        }

        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                // No equality check: every assignment notifies.
                _userMessage = value;
                OnPropertyChanged("UserMessage");
            }
        }

        /// <summary>
        /// Subclass hooks: button creation once at construction, state refresh after user or
        /// password changes, and error display.
        /// </summary>
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        protected abstract void ShowErrorToUser(string error);

        public ICommand OKCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }

        #endregion

        #region Implementation of IVMAuthenticationResult

        public int AuthenticationResult
        {
            get;
            set;
        }

        #endregion
        #region Implementation of IVMAccessApplicationSettings

        /// <summary>
        /// Stores both references without checks; the forgot-password members read them later.
        /// </summary>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        public string DisplayPlatform
        {
            get;
            set;
        }

        #endregion

        #region Implemntation of IPasswordPolicies

        /// <summary>
        /// When true, AllowNextMethod is false and ProgressIndicatorMsg does not rebuild the step
        /// text.
        /// </summary>
        public bool DisplayPasswordRelatedButtons
        {
            get;
            set;
        }

        public bool IsUIElementVisible
        {
            get { return !waitingForServer; }

        }
        #endregion

        public void OnOKButtonClick()
        {
            // With no subscribers the click has no effect.
            if (EntryComplete != null)
            {
                EntryComplete(this, new EventArgs());
            }
        }

        public void OnForgotButtonClick()
        {
            // construct forgot UI password password
            IFactory Factory = new Factory(_pluginSettings);

            // Platform string handed to InstantiateAPI along with the plugin target.
            DisplayPlatform = "CP";

            // The target names an assembly file and a type, joined by a semicolon.
            IAuthPlugin iForgotPlugin = Factory.InstantiateAPI("ZALNERO.Forgot.dll;ZALNERO.Forgot.MainWindow", DisplayPlatform) as IAuthPlugin;
            iForgotPlugin.Initialize(_pluginSettings, _callback);

            // Errors from the plugin's authentication are logged as warnings rather than
            // propagated, and the finally block uninitializes the plugin either way.
            try
            {
                iForgotPlugin.AuthenticateUser(_user);
            }
            catch (Exception x)
            {
                Factory.NewLogInstance().Warning(String.Format("Failed to handle forgot password dialog: {0}", x));
            }
            finally
            {
                iForgotPlugin.UnInitialize();
            }
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public bool AllowNextMethod
        {
            // Example: a user with two policies, not waiting for the server and password buttons
            // hidden, yields true; a single policy yields false.
            get { return (_user != null && _user.AuthPolicies != null && !waitingForServer && !DisplayPasswordRelatedButtons && _user.AuthPolicies.Count > 1); }
        }

        public bool IsForgotEnableForUser(IUser user)
        {
            // Stays false unless the final revise step succeeds and reports password help enabled.
            bool isEnabled = false;

            IFactory Factory = new Factory(PluginSettings);
            ILog Logger = Factory.NewLogInstance();
            IRapidIdentityAPI APIServer = Factory.NewServerInstance();
            // The server instance is initialized with the same settings before the forgot API is
            // requested from it.
            APIServer.Initialize(PluginSettings);

            Forgot.IForgotAPI forgotAPI = APIServer.GetForgotAPI() as Forgot.IForgotAPI;

            try
            {
                Logger.Debug("Initialize ForgotPassword API...attempt");
                Forgot.ForgotInitResponse initResult = forgotAPI.InitForgot(PluginSettings, false);
                Logger.Debug("Initialize ForgotPassword API...complete");
                Logger.Debug(String.Format("Get ForgotPassword property from server response: {0}", initResult));

                if (initResult != null)
                {
                    // When the server reports password help off, no further requests are made.
                    if (initResult.enableDefaultPasswordHelp)
                    {
                        // start forgot password process to do validation
                        string username = user.SessionAccount.GetSettingAsString("useridentity", "username");
                        // Step one carries the id and type from the init response plus the
                        // username stored in the session account.
                        Forgot.ForgotAuthnStepOneRequest stepOneRequest = new Forgot.ForgotAuthnStepOneRequest
                        {
                            id = initResult.id,
                            type = initResult.type,
                            isPasswordRecovery = false,
                            username = username
                        };
                        Forgot.ForgotAuthnStepOneResponse stepOneResult = forgotAPI.ForgotAuthnStepOne(user, PluginSettings, stepOneRequest);
                        // The type is lowercased, so "FAIL" or "Fail" also counts as failure.
                        if (stepOneResult != null && stepOneResult.type.ToLower() != "fail")
                        {
                            string policyid = user.SessionAccount.GetSettingAsString("useridentity", "ripolicy");
                            {
                                // The revise request uses the type returned by step one and the
                                // policy id from the session account.
                                Forgot.ForgotPasswordChoiceRequest stepOneReviseRequest = new Forgot.ForgotPasswordChoiceRequest
                                {
                                    id = initResult.id,
                                    type = stepOneResult.type,
                                    policyId = policyid
                                };
                                Forgot.ForgotPasswordChoiceResponse stepOneReviseResult = forgotAPI.ForgotAuthnStepOneRevise(user, PluginSettings, stepOneReviseRequest);
                                // A "fail" type here leaves the result at its initial false.
                                if (stepOneReviseResult.type.ToLower() != "fail")
                                {
                                    if (stepOneReviseResult.enableDefaultPasswordHelp)
                                    {
                                        isEnabled = true;
                                    }
                                    else
                                    {
                                        isEnabled = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            isEnabled = false;
                        }
                    }
                    else
                    {
                        isEnabled = false;
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Debug(String.Format("exception initializing forgotAPI: {0}", x));
                // If the server failure maps to a reason, it is rethrown as a new exception
                // carrying only that reason; otherwise the error is swallowed and false is
                // returned.
                string reason = APIServer.getErrorReasonForServerFailure(x);
                if (!String.IsNullOrEmpty(reason))
                {
                    Logger.Debug(reason + String.Format(" {0}", x));
                    throw new Exception(reason);
                }
                else
                {
                    isEnabled = false;
                }
            }

            return isEnabled;

        }

        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The exit callback is queued at Background priority, so queued work of higher
            // priority runs inside the nested frame before it ends.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
            new DispatcherOperationCallback(ExitFrame), frame);
            // Blocks in a nested message loop until ExitFrame clears the frame.
            Dispatcher.PushFrame(frame);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no listeners attached, nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
