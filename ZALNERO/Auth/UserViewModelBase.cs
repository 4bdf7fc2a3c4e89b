/*
 * Abstract view model behind a login or unlock window: it holds the current user and the username
 * typed into the UI, and raises PropertyChanged so bound controls update. Subclasses supply
 * CreateCommandButtons, which runs from the base constructor, and OnButtonStateChange, which runs
 * whenever the user or username changes. ApplyPluginSettings must be called before the feature
 * flags mean anything, because it stores the settings, callback and log that later calls use. With
 * a connection, it asks the server's forgot API whether QR scanning and forgot-username help are
 * allowed. The button handlers load the claim and forgot-username windows through Factory by
 * "assembly;type" strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
namespace ZALNERO.Auth
{
    /// <summary>
    ///     Base UserViewModel class
    /// </summary>
    public abstract class UserViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies
    {
        /// <summary>
        /// Cached username; UpdateUser copies it into the session account's
        /// "useridentity"/"username" setting.
        /// </summary>
        private string _username = string.Empty;
        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        /// <summary>
        /// Null until ApplyPluginSettings creates it, so the Check methods must not run before that
        /// call.
        /// </summary>
        private ILog _log;
        private string _QRCodeImageSource;
        private bool _QRCodeFeatureEnabled;
        private bool _ForgotUsernameFeatureEnabled;
        private bool _ClaimMyAccountFeatureEnabled;
        /// <summary>
        ///     Constructor
        /// </summary>
        public UserViewModelBase()
        {
            // This runs before any derived constructor body, so overrides can rely only on derived
            // field initializers.
            CreateCommandButtons();
            _QRCodeFeatureEnabled = false;
            _ForgotUsernameFeatureEnabled = false;
        }
        /// <summary>
        ///     get the plugin settings...only used in the splash screen Settings button
        /// </summary>
        public ISettings PluginSettings
        {
            get { return _pluginSettings; }
        }
        /// <summary>
        ///     get Callback handle from Plugin Settings...only used in the splash screen Settings button
        /// </summary>
        public ICallback Callback
        {
            get { return _callback; }
        }
        /// <summary>
        ///     Handle to ATTENDLESSUIDESKTOP that is the parent window of a login
        ///     or unlock window
        /// </summary>
        public int UIWindowHandle { get; set; }
        /// <summary>
        ///     Handle to ATTENDLESSLOGONUIDESKTOP that is the parent window of a
        ///     login or unlock window
        /// </summary>
        public int LogonUIWindowHandle { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EntryComplete;
        public void OnOKButtonClick()
        {
            // Raising the event with no subscribers is skipped, so the click does nothing then.
            if (EntryComplete != null)
            {
                EntryComplete(this, new EventArgs());
            }
        }
        public void OnClaimAccountButtonClick()
        {
            // The claim window is given the display platform and the plugin settings before it is
            // shown, so it starts with the same configuration as this view model.
            IFactory fact = new Factory(_pluginSettings);
            IWindowViewControl win = (fact.InstantiateAPI("ZALNERO.Claim.dll;ZALNERO.Claim.MainWindow", DisplayPlatform)) as IWindowViewControl;
            (win as IVMSetUserAuthPolicies).DisplayPlatform = DisplayPlatform;
            (win as IVMSetUserAuthPolicies).ApplyPluginSettings(_pluginSettings, _callback);
            win.ShowDialog();
        }

        public void OnForgotUsernameButtonClick()
        {
            //show the Forgot Username window
            IFactory fact = new Factory(_pluginSettings);
            // The plugin is loaded from the named assembly and type, using DisplayPlatform to pick
            // the UI variant.
            IAuthPlugin plugin = fact.InstantiateAPI("ZALNERO.ForgotUsername.dll;ZALNERO.ForgotUsername.MainWindow", 
                                              DisplayPlatform) as IAuthPlugin;
            
            // Initialize sits outside the try, so if it fails the exception propagates and
            // UnInitialize is not reached.
            plugin.Initialize(_pluginSettings, _callback);
            try
            {
                plugin.AuthenticateUser(_user);
            }
            catch (Exception e)
            {
                // Failures inside the dialog are logged as a warning and swallowed, so the login
                // UI stays up.
                fact.NewLogInstance().Warning(string.Format("Failed to handle forgot username dialog: {0}", e));
            }
            finally
            {
                // UnInitialize runs in finally, so the plugin is torn down whether
                // AuthenticateUser succeeds or throws.
                plugin.UnInitialize();
            }
        }

        /// <summary>
        ///     The user we're dealing with
        /// </summary>
        public IUser User
        {
            get { return _user; }
            set
            {
                // Assigning the same instance is ignored. A new value must be non-null, since its
                // SessionAccount is read to reload the username.
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                    // The username is reloaded from the new user's session, not kept from the old
                    // user, and the button state is then recomputed for it.
                    _username = _user.SessionAccount.GetSettingAsString("useridentity", "username");
                    OnButtonStateChange();
                }
            }
        }
        /// <summary>
        ///     Command bound to the primary button
        /// </summary>
        public ICommand ButtonCommand { get; protected set; }
        /// <summary>
        /// Command bound to the QRCode button for launching QRCode Scan
        /// </summary>
        public ICommand QRCodeScanCommand { get; protected set; }
        /// <summary>
        ///     Command bound to the Cancel button
        /// </summary>
        public ICommand CancelCommand { get; protected set; }
        /// <summary>
        /// Command bound to the Claim my Account button
        /// </summary>
        public ICommand ClaimMyAccount { get; protected set; }
        /// <summary>
        /// Command bound to the Forgot My Username button
        /// </summary>
        public ICommand ForgotUsernameCommand { get; protected set; }

        public bool QRCodeFeatureEnabled
        {
            get
            {
                return _QRCodeFeatureEnabled;
            }
            protected set
            {
                // The event fires only when the value actually changes, so a repeated assignment
                // causes no rebinding.
                if (value != _QRCodeFeatureEnabled)
                {
                    _QRCodeFeatureEnabled = value;
                    OnPropertyChanged("QRCodeFeatureEnabled");
                }
            }
        }

        public bool ForgotUsernameFeatureEnabled
        {
            get
            {
                return _ForgotUsernameFeatureEnabled;
            }
            protected set
            {
                if (value != _ForgotUsernameFeatureEnabled)
                {
                    _ForgotUsernameFeatureEnabled = value;
                    OnPropertyChanged("ForgotUsernameFeatureEnabled");
                }
            }
        }

        public bool ClaimMyAccountFeatureEnabled
        {
            get { return _ClaimMyAccountFeatureEnabled; }
            protected set
            {
                if (value != _ClaimMyAccountFeatureEnabled)
                {
                    _ClaimMyAccountFeatureEnabled = value; OnPropertyChanged("ClaimMyAccountFeatureEnabled");
                }
            }
        }

        public string QRCodeImageSource
        {
            get { return _QRCodeImageSource; }
            set
            {
                if (_QRCodeImageSource != value)
                {
                    _QRCodeImageSource = value;

                    OnPropertyChanged("QRCodeImageSource");
                }

                // This works out to "not null or empty": "" gives false and a full path gives
                // true. It is recomputed even when the source did not change.
                QRCodeFeatureEnabled = (string.IsNullOrEmpty(_QRCodeImageSource)) ? false : !string.IsNullOrEmpty(_QRCodeImageSource);
            }
        }

        /// <summary>
        ///     Implementations must update our user when it changes (if our UI takes input, for example)
        /// </summary>
        internal void UpdateUser()
        {
            // Without a user there is no session account to write to, so the call does nothing.
            if (_user != null)
            {
                _user.SessionAccount.SetSettingAsString("useridentity", "username", _username);
            }
        }
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        /// <summary>
        ///     OnPropertyChanged interface implementation
        /// </summary>
        /// <param name="propertyName">
        ///     property that changed
        /// </param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool CheckQRCodeAllowed(ISettings pluginSettings)
        {
            bool res = false;
            // A separate server API instance is built and initialized from the stored settings for
            // this single query.
            IRapidIdentityAPI api = (new Factory(_pluginSettings)).NewServerInstance();
            api.Initialize(_pluginSettings);
            IForgotAPI forgotApi = api.GetForgotAPI() as IForgotAPI;
            try
            {
                _log.Debug("Initialize ForgotUsername API...attempt");
                ForgotInitResponse forgotInitResp = forgotApi.InitForgot(_pluginSettings, false);
                // These static fields on ForgotViewModelBase share the server's base URL and
                // client with every forgot view model.
                ForgotViewModelBase.baseurl = forgotInitResp.base_url;
                ForgotViewModelBase.client = forgotInitResp.client;
                _log.Debug("Initialize ForgotUsername API...complete");
                _log.Debug($"Get allowQRACodeScan property from server response: {forgotInitResp}");
                if (forgotInitResp != null)
                {
                    // The QR flag comes straight from the server's allowQRCodeScan value. It stays
                    // false if the response is null.
                    res = forgotInitResp.allowQRCodeScan;
                }
            }
            catch (Exception exInitForgotPassword)
            {
                _log.Debug($"exception initializing forgotAPI: {exInitForgotPassword}");
                // If the failure maps to a readable reason, the user sees it and a new exception
                // carrying that text propagates out of ApplyPluginSettings, so later checks are
                // skipped. Otherwise the feature is just reported as unavailable.
                string errmsg = api.getErrorReasonForServerFailure(exInitForgotPassword);
                if (!string.IsNullOrEmpty(errmsg))
                {
                    _log.Debug(errmsg + $" {exInitForgotPassword}");
                    MessageBox.Show(errmsg);
                    throw new Exception(errmsg);
                }

                res = false;
            }

            return res;
        }

        private bool CheckForgotUsernameAllowed(ISettings pluginSettings)
        {
            bool res = false;
            IRapidIdentityAPI api = (new Factory(_pluginSettings)).NewServerInstance();
            api.Initialize(_pluginSettings);
            IForgotAPI forgotApi = api.GetForgotAPI() as IForgotAPI;
            try
            {
                _log.Debug("Initialize ForgotUsername API...attempt");
                // This makes the same InitForgot call as CheckQRCodeAllowed but reads
                // enableForgotUsernameHelp, and it does not touch the static ForgotViewModelBase
                // fields.
                ForgotInitResponse forgotInitResp = forgotApi.InitForgot(_pluginSettings, false);
                _log.Debug("Initialize ForgotUsername API...complete");
                _log.Debug($"Get ForgotUsername property from server response: {forgotInitResp}");
                if (forgotInitResp != null)
                {
                    if (forgotInitResp.enableForgotUsernameHelp)
                    {
                        res = true;
                    }
                    else
                    {
                        res = false;
                    }
                }
                    
            }
            catch(Exception exInitForgotUser)
            {
                _log.Debug($"exception initializing forgotAPI: {exInitForgotUser}");
                // Error handling matches CheckQRCodeAllowed: a readable server reason is shown and
                // rethrown, and anything else gives false.
                string errmsg = api.getErrorReasonForServerFailure(exInitForgotUser);
                if (!string.IsNullOrEmpty(errmsg))
                {
                    _log.Debug(errmsg + $" {exInitForgotUser}");
                    MessageBox.Show(errmsg);
                    throw new Exception(errmsg);
                }

                res = false;
            }

            return res;
        }
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            // Settings and callback are stored first because the factory, GetQRCodePluginClass and
            // both Check methods read these fields rather than the parameters.
            _pluginSettings = pluginSettings;
            _callback = callback;

            string QRCodeURL = string.Empty;

            IFactory fact = new Factory(_pluginSettings);
            _log = fact.NewLogInstance();
            if (Utilities.ISConnection)
            {
                _log.Debug($"ApplyPluginSettings: Userviewmodel: Utilities.ISConnection {Utilities.ISConnection} " +
                    $"Utilities.IS_DOMAIN_CONNECTED {Utilities.IS_DOMAIN_CONNECTED}" +
                    $"Utilities.IS_LOCALACCOUNT {Utilities.IS_LOCALACCOUNT}");

                // Claim My Account is offered only when the machine is domain-connected or uses a
                // local account.
                if (!Utilities.IS_DOMAIN_CONNECTED && !Utilities.IS_LOCALACCOUNT)
                {
                    ClaimMyAccountFeatureEnabled = false;
                    _log.Debug($"UserViewModelBase: No active network connection found");
                }
                else
                {
                    ClaimMyAccountFeatureEnabled = true;
                }

                _log.Debug($"ApplyPluginSettings: Userviewmodel: in local/AD account with connection");
                IAuthPolicy qrcodePlugin = GetQRCodePluginClass(fact);
                if (qrcodePlugin != null)
                {
                    QRCodeURL = qrcodePlugin.UIIconURL; //this is relative path for local images
                    // The test is case-insensitive and also matches "https". A relative icon path
                    // such as "qr.png", with the assembly in C:\Plugins, becomes
                    // C:\Plugins\qr.png.
                    if (!string.IsNullOrEmpty(QRCodeURL) &&
                        !QRCodeURL.ToLower().StartsWith("http")) //local resource file load full url locally
                    {
                        UriBuilder uri =
                            new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                        QRCodeURL = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), QRCodeURL);
                    }
                }

                // Setting the image source first enables the QR flag whenever a path exists, and
                // the server check on the next step then overrides that flag.
                QRCodeImageSource = QRCodeURL; //set full url here for now

                _log.Debug("Check if UI should display QRCode...attempt");
                QRCodeFeatureEnabled = CheckQRCodeAllowed(pluginSettings);
                _log.Debug("Check if UI should display QRCode...complete");

                //if ForgotUsername setting = true and network connection present, show the Forgot Username button on Login UI
                ForgotUsernameFeatureEnabled = CheckForgotUsernameAllowed(pluginSettings);
                _log.Debug($"Check if UI should display Forgot Username button...complete");
                // Returning here keeps the no-connection handling below from resetting Claim My
                // Account.
                return;
            }

            
            // Without a connection only Claim My Account is turned off. The QR and forgot-username
            // flags keep their current values, which are false from the constructor unless set
            // earlier.
            ClaimMyAccountFeatureEnabled = false;
            _log.Debug($"UserViewModelBase: No active network connection found");
        }
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }
        /// <summary>
        /// Passed to the factory and to child windows so they load the matching UI variant.
        /// </summary>
        public string DisplayPlatform { get; set; }
        public IAuthPolicy GetQRCodePluginClass(IFactory fact)
        {
            IAuthPolicy ret = null;

            IAuthPolicies _policies = fact.NewAuthPolicies();
            // The "{0:X2}" pattern renders a number as two uppercase hex digits, so 10 becomes
            // "method0A".
            PolicyHelper.PoliciesFromSettings(fact, _policies, _pluginSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");
            foreach (IAuthPolicy policy in _policies)
            {
                // The first policy whose display name is "qrcode", compared case-insensitively,
                // wins. If none matches, the method returns null.
                if (policy.PolicyDisplayName.ToLower() == "qrcode")
                {
                    ret = policy;
                    break;
                }
            }

            return ret;
        }
        #region Username
        /// <summary>
        ///     Template value we use for username in the UI
        /// </summary>
        public string UserName
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    // Order matters here: the field is updated, then written to the session
                    // account, and only then are bindings and the button state refreshed.
                    _username = value;
                    UpdateUser();
                    OnPropertyChanged("username");
                    OnButtonStateChange();
                }
            }
        }
        #endregion
        #region UI Element Visibility
        private bool _IsUIElementVisible { get; set; }
        public bool IsUIElementVisible
        {
            get { return _IsUIElementVisible; }
            set
            {
                if (_IsUIElementVisible != value)
                {
                    _IsUIElementVisible = value;
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }
        #endregion
        #region IVMUser Methods Implementation
        /// <summary>
        ///     Clear user (and related) properties
        /// </summary>
        public void ClearUser()
        {
            // Only the field is cleared and written back. No PropertyChanged or button-state
            // update is raised.
            _username = string.Empty;
            UpdateUser();
        }
        #endregion
    }
}
