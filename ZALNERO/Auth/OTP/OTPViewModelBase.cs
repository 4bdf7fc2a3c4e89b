/*
 * Serves as the shared base for OTP entry view models: it holds the user, the typed code, a
 * server-wait flag and status text, and raises PropertyChanged so a bound view refreshes. Setters
 * for the user, recovery id and wait flag also re-raise derived properties such as AllowNextMethod
 * and rebuild the step message. Subclasses supply the commands, the button-state logic and the
 * error display. Pressing OK only raises EntryComplete, so verification is left to whoever
 * listens. VerifyOfflineOTP checks a code without a server by decrypting the user's stored key,
 * then the first stored TOTP seed, and validating the code against that seed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNERO.Interfaces;
using ZALNERO.Offline.Enrollment.Services;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;

namespace ZALNERO.Auth.OTP
{
    public abstract class OTPViewModelBase : INotifyPropertyChanged,IVMUser,IVMUserEvent,IVMSetUserAuthPolicies,IVMAuthenticationResult
    {
        protected string _OTP = string.Empty;
        protected string _progressIndicatorMsg = string.Empty;
        protected string _passwordRecoverId = string.Empty;
        
        
        // Controller will call this to provide background settings parameters
        // so the application can make itself look reasonable to the end user
        protected IUser _user;
        /// <summary>
        /// Set only through ApplyPluginSettings, which raises no change notification.
        /// </summary>
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        public ISettings PluginSettings { get { return _pluginSettings; } }
        public ICallback Callback { get { return _callback; } }

        // The model will notify the view of state changes as appropriate 
        // by calling OnPropertyChanged()
        public event PropertyChangedEventHandler PropertyChanged;

        // The view has a specific event (i.e. entry completion) that 
        // it calls into the controller to notify the presenter
        public event EventHandler EntryComplete;

        public IUser User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                    // AllowNextMethod depends on the user's policies, so a new user must re-raise
                    // it.
                    OnPropertyChanged("AllowNextMethod");

                    // Assigning the current text back looks like a no-op, but the setter ignores
                    // the value and rebuilds the step message from the new user, then notifies the
                    // view.
                    ProgressIndicatorMsg = _progressIndicatorMsg;

                    OnButtonStateChange();
                }
            }
        }

        public string PasswordRecoverid
        {
            get { return _passwordRecoverId; }
            set
            {
                if (_passwordRecoverId != value)
                {
                    // A non-empty recovery id switches the progress text to the plain form and
                    // disables AllowNextMethod.
                    _passwordRecoverId = value;
                    OnPropertyChanged("PasswordRecoverid");
                    OnPropertyChanged("AllowNextMethod");

                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }
            }
        }
        /// <summary>
        /// Writing this public field directly skips every change notification that waitingForServer
        /// raises.
        /// </summary>
        public bool _otpspin;
        public bool waitingForServer
        {
            get { return _otpspin; }
            set
            {
                if (_otpspin != value)
                {
                    _otpspin = value;
                    OnPropertyChanged("waitingForServer");
                    OnPropertyChanged("AllowNextMethod");
                    // IsUIElementVisible is derived from this flag, so it has to be raised here as
                    // well.
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        public bool IsUIElementVisible
        {
            get { return !waitingForServer; }
        }


        public string ProgressIndicatorMsg
        {
            get
            {
                return _progressIndicatorMsg;
            }
            set
            {
                // The step form appears only when the user has more than one method and no
                // recovery id is set.
                if (_user != null && _user.AuthMethodCount > 1 && string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
 
                    // For example, with AuthMethodCount 3 and one method already in
                    // AuthenticatedWith, the text is "Step  2  of  3 : OTP Authentication".
                    int currentMethod = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = string.Format("Step  {0}  of  {1} : OTP Authentication", currentMethod, _user.AuthMethodCount);
                }
                else
                {
                    
                        _progressIndicatorMsg = "OTP Authentication";
                }


                OnPropertyChanged("ProgressIndicatorMsg");

            }
        }

        public ICommand OKCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }

        public OTPViewModelBase()
        {
            UserMessage = string.Empty;
            // This abstract call runs before the subclass constructor body, so the override must
            // not rely on fields that the body sets.
            CreateCommandButtons();
        }

        public String OTP
        {
            get
            {
                return _OTP;
            }
            set
            {
                if (_OTP != value)
                {
                    _OTP = value;
                    OnPropertyChanged("OTP");
                    // Lets the subclass enable or disable its buttons as the typed code changes.
                    OnButtonStateChange();
                }
            }
        }

        private string _userMessage;
        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged even when the text is
                // unchanged.
                _userMessage = value;
                OnPropertyChanged("UserMessage");
            }
        }

        public int AuthenticationResult { get; set; }

        /// <summary>
        /// Read once from the resources when the class is first used.
        /// </summary>
        public static string INVALID_OTP = Properties.Resources.AuthenticationFailedMessage;

        public void OnOKButtonClick()
        {
            // Raised with this view model as sender, so listeners read OTP and User from it.
            if (EntryComplete != null) EntryComplete(this, new EventArgs());
        }

        /// <summary>
        /// Checks the code offline against the user's locally stored encrypted seed, which the
        /// offline enrollment saved. The logon screen's OTP window and the CredUI TOTP form call it.
        /// </summary>
        public static async Task<bool> VerifyOfflineOTP(IUser user, string otp, ISettings pluginSettings)
        {
            IFactory factory = new Factory(pluginSettings);
            ILog theLogger = factory.NewLogInstance();
            //service
            IEnrollment enrollmentService = factory.NewServiceInstance();
            enrollmentService.Initialize(pluginSettings);
            ITotpService totpService = enrollmentService.GetTotpService() as ITotpService;
            totpService = new TotpService();

            // An empty id returns false before any database access.
            if (string.IsNullOrWhiteSpace(user.UserID))
            {
                return false;
            }
            CryptographicKey cryptoKey = await Database.FindCryptographicKeyForAsync(user.UserID);

            if (cryptoKey == null)
            {
                theLogger.Error("No cryptographic keys found.");
                return false;
            }
            CryptoKeyObject cryptoKeyObject = new CryptoKeyObject(cryptoKey, true);
            // The stored key is decrypted under the user id before it can unlock the seed.
            cryptoKeyObject = Encrypter.DecryptCryptographicKey(cryptoKeyObject, user.UserID);

            List<TotpKey> totpKeys = await Database.FindAuthMethodKeysForAsync<TotpKey>(user.UserID);

            if (totpKeys == null || totpKeys.Count() < 1) /// If no TOTP seeds or cannot be verified, stop.
            {
                theLogger.Error("No totp keys found for the user.");
                return false;
            }
            TotpKey totpKey = totpKeys.FirstOrDefault(); /// Find the TOTP seed it self.

            // Each stored part is Base64 text, and malformed text throws, because nothing here
            // catches it.
            byte[] iv = Convert.FromBase64String(totpKey.IV);
            byte[] seed = Convert.FromBase64String(totpKey.Seed);
            byte[] MAC = Convert.FromBase64String(totpKey.MAC);

            CryptoDataObject cryptoDataObject = new CryptoDataObject(iv, seed, MAC);
            // The decrypted seed is what the code is validated against.
            byte[] decryptedseed = Encrypter.DecryptData(cryptoKeyObject, cryptoDataObject);
            totpService.SetSeed(decryptedseed);
            bool VerificationResult = totpService.ValidateTotp(otp,1);

            theLogger.Error(String.Format("Login Totp Result: {0}", VerificationResult));
            return VerificationResult;
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        // Called when the view model needs to raise the PropertyChanged event
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps the handler from turning null between the check and the call if
            // a listener unsubscribes.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public string DisplayPlatform { get; set; }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }




        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        protected abstract void ShowErrorToUser(String error);

        /// <summary>
        /// True only for a loaded user with more than one auth policy, no recovery id and no
        /// pending server request.
        /// </summary>
        public bool AllowNextMethod
        {
            get
            {
                return (_user != null && _user.AuthPolicies != null && string.IsNullOrWhiteSpace(PasswordRecoverid) && !waitingForServer && _user.AuthPolicies.Count > 1);
            }
        }

        /// <summary>
        /// Callback for DoEvents: clearing Continue ends the nested frame that it pushed.
        /// </summary>
        public object ExitFrame(Object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// Lets the WPF dispatcher process pending work such as rendering and input before the
        /// caller goes on.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame nFrame = new DispatcherFrame();
            // Background priority queues the exit after the higher-priority pending work, so
            // PushFrame runs a nested loop until that work has been handled.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), nFrame);
            Dispatcher.PushFrame(nFrame);
        }

    }
}
