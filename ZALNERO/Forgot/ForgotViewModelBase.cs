/*
 * Runs password recovery through the forgot API and exposes its state to a bound view.
 * ApplyPluginSettings starts the chain: it resolves the username, initializes the API, then sends
 * step one. The later calls must come in order, because each reads the reply that the one before
 * it stored: ForgotAuthnStepTwo, then ForgotResetInit, then ForgotPasswordTest or
 * ForgotPasswordUpdate. GetMFAPluginClass turns the reset policies from step one into auth
 * policies and shows the authentication prompt. The base URL and HttpClient from init are kept in
 * static properties shared by every instance.
 */
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZALNERO.Forgot
{
    /// <summary>
    /// Step type names a server reply can carry; AuthType matches the step one type against these
    /// names, ignoring case. Members assigned another member's value are aliases, so a parsed alias
    /// compares equal to its target.
    /// </summary>
    public enum AuthenticationType
    {
        // Logon Mode
        portalchallenge,
        sms,
        duo,
        pictograph,
        pingme,
        totp,

        // Not active logon modes
        policychoice,
        rapidportalchallenge,
        fail,
        resetpassword,
        ri_passwordpolicy = resetpassword, // 049's RI_PASSWORDPOLICY as AuthType lower-cases it: the expired-password reset step
        useragreement,
        password,
        email,

        // Recovery step types of the method clients and the screens' method names
        accesscode, alert, attribute, auth, authySoftIdPush, authzCode, AzureCIBA, captcha,
        challanges, challangeStart, Challenge, challenge, ChallengeAnswers, ChallengeQuestion,
        challengeResponse, discovery, Duo, Email, emailotp, emailtoken, Enrollment, error,
        externalOIDC, failed, google, Identifier, image, knowledgebase, ldap, mask, messageotp,
        MFA, mfa_policy, none, oath, openquestion, otp, Password, passwordreset, pingFederateFedEx,
        PingMe, pingMe, pingMeWritable, PortalChallenge,
        question, quiz, recovery, recovery_token, recoverytoken, recoveryTokenAuthn, response,
        RI_PASSWORDPOLICY, saml, SMS, smsotp, Status, termsofuse, testauthn, token, TOTP,
        truefaotp, truefasms, u2f, Unknown, unknown, voiceotp, Whatsapp,

        // Each method client's name for the user agreement that ends a reset policy: one step, the
        // one the agreement window (008) shows in recovery
        AgreementValidation = useragreement, agreementPolicy = useragreement, forgotPolicyAgreement = useragreement,
        forgotpolicyagreement = useragreement, policy_agreement = useragreement, policyagreement = useragreement
    }

    /// <summary>
    /// Implements the user, event and policy interfaces that the host uses for prompts; derived
    /// classes supply the command buttons and react to button state changes.
    /// </summary>
    public abstract class ForgotViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies
    {
        protected ISettings _pluginSettings;
        protected ICallback _callback;

        /// <summary>
        /// One stored reply per step; each later step reads the one before it, so a call made out
        /// of order finds null.
        /// </summary>
        protected ForgotInitResponse _InitResponse;
        protected ForgotAuthnStepOneResponse _AuthnStepOneResponse;
        protected ForgotAuthnStepTwoResponse _AuthnStepTwoResponse;

        protected ForgotPasswordResetInitResponse _ResetInitResponse;

        protected ForgotPasswordUpdateResponse _PasswordTestResponse;
        protected ForgotPasswordUpdateResponse _PasswordUpdateResponse;

        /// <summary>
        /// Set by InitForgotProcess; every request method sends through it.
        /// </summary>
        protected IForgotAPI _ForgotAPI;

        public ISettings PluginSettings { get { return _pluginSettings; } }

        protected IUser _user;
        private AuthenticationType _mfaAuthtype;
        private string _userMessage;
        public bool _forgotPasswordspin;

        public AuthenticationType AuthType
        {

            get
            {
                // Valid only after ForgotAuthnStepOne has stored a response, and it throws if the
                // stored type names no member of the enum. Case is ignored, so the clients'
                // camel-case step words (recoveryTokenAuthn, ...) are found too.
                return (AuthenticationType)Enum.Parse(typeof(AuthenticationType), _AuthnStepOneResponse.type.ToLower(), true);
            }
        }
        public ICallback Callback { get { return _callback; } }

        /// <summary>
        /// The auth type normally comes from the step one response.
        /// It can be overridden here so that the user's own MFA is challenged
        /// during password recovery.
        /// </summary>

        public AuthenticationType MFA_Authtype
        {
            get
            {
                return _mfaAuthtype;
            }
            set
            {
                if (_mfaAuthtype != value)
                {
                    // Accept the data
                    _mfaAuthtype = value;

                    // Tell everyone about the data change
                    OnPropertyChanged(nameof(MFA_Authtype));

                    // Also rewrites the step one reply's type as the lower-cased name, so AuthType
                    // then returns the same method; for example, setting totp stores "totp". This
                    // requires that a step one reply already exists.
                    _AuthnStepOneResponse.type = _mfaAuthtype.ToString().ToLower();
                    OnPropertyChanged(nameof(AuthType));
                }
            }
        }

        public bool IsMFA
        {
            get
            {
                // Read from the session account's useridentity/mfapasswordrecover setting on every
                // get, so User must be set first.
                return _user.SessionAccount.GetSettingAsBool("useridentity", "mfapasswordrecover");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int UIWindowHandle { get; set; }
        public int LogonUIWindowHandle { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EntryComplete;

        /// <summary>
        /// Busy flag for server calls; it also raises IsUIElementVisible, because that property is
        /// its negation.
        /// </summary>
        public bool waitingForServer { 

            get => _forgotPasswordspin; 
            
            set 
            {
                if (_forgotPasswordspin != value)
                {
                    _forgotPasswordspin = value;
                    OnPropertyChanged("waitingForServer");
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        public bool IsUIElementVisible {

            get
            {
                return !waitingForServer;
            }
        }
        public string UserMessage {

            get
            {
                return _userMessage;
            }
            // Raises the change event on every set, even when the text has not changed.
            set
            {
                _userMessage = value;
                OnPropertyChanged("UserMessage");
            }
        }

        /// <summary>
        /// We need to make sure the app gives us the session's user object.
        /// The app may have either generated us, or given access to the current (session) user
        /// so make sure we always update all the settings, all the time. Only update the UI when
        /// something changes.
        /// </summary>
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

                    // Caches the session username for ApplyPluginSettings; it is refreshed only
                    // when a different user object is assigned.
                    _username = _user.SessionAccount.GetSettingAsString("useridentity", "username");

                    OnPropertyChanged("User");
                }
            }
        }

        /// <summary>
        /// Order matters: the settings must be stored before InitForgotProcess reads them, and step
        /// one needs the init reply. A username already cached by the User setter takes precedence;
        /// otherwise it is read from the session if a user exists, and if not, step one is sent
        /// with an empty username.
        /// </summary>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;

            if (string.IsNullOrEmpty(_username))
            {
              if (_user != null)
                _username = _user.SessionAccount.GetSettingAsString("useridentity", "username");
            }
            
            InitForgotProcess();
            ForgotAuthnStepOne(_username);
        }

        /// <summary>
        /// Static, so they are shared by all instances and overwritten by each init that returns a
        /// reply.
        /// </summary>
        public static string baseurl { get; set; }
        public static HttpClient client { get; set; }
        public static string duoTransactionId { get; set; }

        #region private variable

        private string _username =  string.Empty;
        #endregion

        #region Button Commands
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();

        #endregion Commands

        #region Constructor
        /// <summary>
        /// The derived override of CreateCommandButtons runs here, before the body of the derived
        /// constructor.
        /// </summary>
        public ForgotViewModelBase()
        {
            CreateCommandButtons();
        }
        #endregion Constructor


        #region Forgot api methods

        /// <summary>
        /// Builds a server API from the stored plugin settings and initializes it, then takes its
        /// forgot API and requests init. A null reply leaves baseurl and client unchanged, and step
        /// one then fails.
        /// </summary>
        private void InitForgotProcess()
        {
            IRapidIdentityAPI api = new RapidIdentityAPI.Factory(_pluginSettings).NewServerInstance();

            api.Initialize(_pluginSettings);
            _ForgotAPI = api.GetForgotAPI() as IForgotAPI;

            _InitResponse = _ForgotAPI.InitForgot(_pluginSettings, false); //false = not auto logon

            if (_InitResponse != null)
            {
                baseurl = _InitResponse.base_url;
                client = _InitResponse.client;
            }
        }

        /// <summary>
        /// Sends the username with the id and type from the init reply. Without an init reply it
        /// first shows a message box and then throws.
        /// </summary>
        protected ForgotAuthnStepOneResponse ForgotAuthnStepOne(string username)
        {
            if (_InitResponse != null)
            {
                ForgotAuthnStepOneRequest authreqobj = new ForgotAuthnStepOneRequest
                {
                    id = _InitResponse.id,
                    type = _InitResponse.type,
                    isPasswordRecovery = true,
                    username = username
                };

                // Stored for AuthType, MFA_Authtype and GetMFAPluginClass.
                _AuthnStepOneResponse = _ForgotAPI.ForgotAuthnStepOne(User, _pluginSettings, authreqobj);
                return _AuthnStepOneResponse;
            }

            System.Windows.MessageBox.Show(ServerErrorMessages.SERVER_UNAVAILABLE);
            throw new Exception(ServerErrorMessages.SERVER_UNAVAILABLE);

        }

        /// <summary>
        /// Builds the step two result locally from the token and the current user's ID. No server
        /// request is made here, and Success is always true. An empty token is read from the
        /// session, where the method of the policy prompt left it.
        /// </summary>
        protected ForgotAuthnStepTwoResponse ForgotAuthnStepTwo(string recoverytoken)
        {
            // A whitespace-only token counts as empty, so " " also falls back to the session's
            // recoverytoken.
            _AuthnStepTwoResponse = new ForgotAuthnStepTwoResponse
            {
                recoveryToken = string.IsNullOrWhiteSpace(recoverytoken) ? _user.SessionAccount.GetSettingAsString("useridentity", "recoverytoken") : recoverytoken,
                userId = _user.UserID,
                Success = true,
            };

            return _AuthnStepTwoResponse;
        }

        /// <summary>
        /// Requires ForgotAuthnStepTwo to run first, because userId and recoveryToken come from its
        /// stored result; the token in the reply is what the test and update calls send.
        /// </summary>
        protected ForgotPasswordResetInitResponse ForgotResetInit()
        {
            ForgotPasswordResetInitRequest authreqobj = new ForgotPasswordResetInitRequest
            {
                userId = _AuthnStepTwoResponse.userId,
                recoveryToken = _AuthnStepTwoResponse.recoveryToken,
                currentPassword = string.Empty
        };

            _ResetInitResponse = _ForgotAPI.ForgotResetInit(_pluginSettings, authreqobj);

            return _ResetInitResponse;
        }

        /// <summary>
        /// Sends the candidate password with the reset token to the test call; ForgotResetInit must
        /// have stored a reply first.
        /// </summary>
        protected ForgotPasswordUpdateResponse ForgotPasswordTest(string password)
        {
            // If the last local-account change failed and the stored new and old local passwords
            // are both non-blank and equal, the stored new password replaces the argument. For
            // example, if both are "X", "X" is sent whatever was typed.
            if (!Utilities.IS_LAST_PASSWORD_CHANGE_SUCCESSFUL && Utilities.IS_LOCALACCOUNT && !string.IsNullOrWhiteSpace(Utilities.LOCAL_PWD_NEW) &&
    !string.IsNullOrWhiteSpace(Utilities.LOCAL_PWD_OLD) && Utilities.LOCAL_PWD_NEW == Utilities.LOCAL_PWD_OLD)
            {
                password = Utilities.LOCAL_PWD_NEW;
            }

            ForgotPasswordUpdateRequest authreqobj = new ForgotPasswordUpdateRequest
            {
                token = _ResetInitResponse.token,
                newPassword = password
            };

            _PasswordTestResponse = _ForgotAPI.ForgotPasswordTest(_pluginSettings, authreqobj);

            return _PasswordTestResponse;
        }

        protected ForgotPasswordUpdateResponse ForgotPasswordUpdate(string password)
        {
            // Same substitution as in ForgotPasswordTest, so test and update send the same
            // password under the same conditions.
            if (!Utilities.IS_LAST_PASSWORD_CHANGE_SUCCESSFUL && Utilities.IS_LOCALACCOUNT && !string.IsNullOrWhiteSpace(Utilities.LOCAL_PWD_NEW) &&
    !string.IsNullOrWhiteSpace(Utilities.LOCAL_PWD_OLD) && Utilities.LOCAL_PWD_NEW == Utilities.LOCAL_PWD_OLD)
            {
                password = Utilities.LOCAL_PWD_NEW;
            }
            ForgotPasswordUpdateRequest authreqobj = new ForgotPasswordUpdateRequest
            {
                token = _ResetInitResponse.token,
                newPassword = password
            };

            _PasswordUpdateResponse = _ForgotAPI.ForgotPasswordUpdate(_pluginSettings, authreqobj);

            return _PasswordUpdateResponse;
        }
        #endregion Forgot api methods
        #region authentication
        /// <summary>
        /// Policies given to this view model are ignored. The prompt gets its own policies in
        /// GetMFAPluginClass.
        /// </summary>
        public void ApplyPolicies(Interfaces.IAuthPolicies WorkstationPolicies, Interfaces.IAuthPolicies UserPolicies)
        {
        }

        /// <summary>
        /// Passed to InstantiateAPI when the prompt is created; MainWindow forwards its own
        /// DisplayPlatform here.
        /// </summary>
        public string DisplayPlatform { get; set; }

        public void SetWindowReference(MainWindow window)
        {
        }

        /// <summary>
        /// Callback queued by DoEvents; clearing Continue ends the nested frame that DoEvents
        /// pushed.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((System.Windows.Threading.DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// Pushes a nested dispatcher frame and queues ExitFrame at Background priority, so work
        /// queued at higher priority, such as input and rendering, runs before this method returns.
        /// </summary>
        public void DoEvents()
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Windows.Threading.DispatcherOperationCallback(ExitFrame), frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Returns the workstation policy whose display name matches the
        /// authenticator type passed in ("totp" is matched as "otp").
        /// </summary>
        public IAuthPolicy GetPluginClass(ZALNERO.Interfaces.IFactory fact, AuthenticationType type)
        {
            // Remains null when no display name matches, and then null is returned.
            ZALNERO.Interfaces.IAuthPolicy myPolicy = null;
            ZALNERO.Interfaces.IAuthPolicies policies = fact.NewAuthPolicies();

            // Loads workstation policies from this view model's plugin settings; the {0:X2} in the
            // key pattern writes an integer as two upper-case hex digits, so 10 becomes method0A.
            PolicyHelper.PoliciesFromSettings(fact, policies, _pluginSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");

            // For example, totp becomes "otp" and sms stays "sms"; display names are lower-cased
            // as well, so case never prevents a match.
            string AuthStep2MethodType = type.ToString().ToLower() == "totp" ? "otp" : type.ToString().ToLower();

            foreach (ZALNERO.Interfaces.IAuthPolicy currentPolicy in policies)
            {
                if (currentPolicy.PolicyDisplayName.ToLower() == AuthStep2MethodType)
                {
                    myPolicy = currentPolicy;
                    // The first match wins.
                    break;
                }
            }

            return myPolicy;
        }

        /// <summary>
        /// Generate the user's reset password authenticator policies and show the authentication prompt.
        /// </summary>
        public Interfaces.WVCDialogResult GetMFAPluginClass(ISettings _pluginSettings)
        {
            // The parameter hides the field of the same name and is used only to build this
            // factory; the prompt later receives the factory's current configuration instead.
            ZALNERO.Interfaces.IFactory factory = new RapidIdentityAPI.Factory(_pluginSettings);
            ZALNERO.Interfaces.IRapidIdentityAPI api = factory.NewServerInstance();
            // Starts as an empty configuration, which the call below fills with this workstation's
            // policies from the server.
            ZALNERO.Interfaces.ISettings workstationconfig = factory.NewConfiguration((System.IO.Stream)null);
            ZALNERO.Interfaces.ISettings currentconfig = factory.CurrentConfiguration();

            api.Initialize(currentconfig);

            //get workstation policies
            string workstationId = string.Empty;

            workstationId = currentconfig.GetSettingAsString("Workstation", "WorkstationID");

            api.GetWorkstationPolicies(workstationId, workstationconfig);

            ZALNERO.Interfaces.IAuthPolicies wsPolicies = factory.NewAuthPolicies();
            ZALNERO.RapidIdentityAPI.PolicyHelper.PoliciesFromSettings(factory, wsPolicies, workstationconfig, "Workstation", "KeyCount", "Workstation/method{0:X2}");

            List<IAuthPolicies> policychoice = new List<IAuthPolicies>();

            // Requires a step one reply with a non-null resetPasswordPolicies; each reset policy
            // can become one choice in the list of auth policies.
            foreach (ResetPasswordPolicies policy in _AuthnStepOneResponse.resetPasswordPolicies)
            {
                ZALNERO.Interfaces.IAuthPolicies userpolicies = factory.NewAuthPolicies();

                List<ZALNERO.Interfaces.IAuthPolicy> pol = new List<ZALNERO.Interfaces.IAuthPolicy>();
                foreach (Methods method in policy.methods)
                {
                    // A method with no workstation policy of that type is skipped.
                    ZALNERO.Interfaces.IAuthPolicy wsauthpolicy = wsPolicies.GetPolicyByMethod(method.type);

                    if (wsauthpolicy != null)
                    {
                        // The new policy copies the workstation policy's settings, takes the reset
                        // policy id, and is forced to be required and enabled.
                        ZALNERO.Interfaces.IAuthPolicy userpolicy = factory.NewAuthPolicy();

                        userpolicy.MethodType = method.type;
                        userpolicy.PolicyID = wsauthpolicy.PolicyID;
                        userpolicy.PolicyKind = wsauthpolicy.PolicyKind;
                        userpolicy.PolicyDisplayName = wsauthpolicy.PolicyDisplayName;
                        userpolicy.PolicyClassName = wsauthpolicy.PolicyClassName;
                        userpolicy.IsPassive = wsauthpolicy.IsPassive;
                        userpolicy.IdentifiesUser = wsauthpolicy.IdentifiesUser;
                        userpolicy.CanChangeUser = wsauthpolicy.CanChangeUser;
                        userpolicy.RequiresUI = wsauthpolicy.RequiresUI;
                        userpolicy.SupportsSelfEnrollment = wsauthpolicy.SupportsSelfEnrollment;
                        userpolicy.UIIconURL = wsauthpolicy.UIIconURL;
                        userpolicy.forgotPolicyID = policy.id;
                        // The shared workstation policy is tagged as well, so when several reset
                        // policies use the same method, the last one's id stays on it.
                        wsauthpolicy.forgotPolicyID = policy.id;
                        userpolicy.Required = true;
                        userpolicy.Enabled = true;

                        pol.Add(userpolicy);
                    }
                }

                // A reset policy with no usable method adds no choice, so there can be fewer
                // choices than reset policies.
                if (pol.Count > 0)
                {
                    userpolicies.Append(pol.GetEnumerator());
                    policychoice.Add(userpolicies);
                }
            }

            User.ForgotPolicies.Clear();
            // The whole list is kept on the user, but only the first choice is applied to the
            // prompt below.
            User.ForgotPolicies = policychoice;


            // Loads the prompt from an assembly;type name, for the current display platform.
            ZALNERO.Interfaces.IWindowViewControl MFAuiprompt = factory.InstantiateAPI("ZALNERO.Auth.dll;ZALNERO.Auth.UserAuthPrompt", this.DisplayPlatform) as ZALNERO.Interfaces.IWindowViewControl;

            ((MFAuiprompt as ZALNERO.Interfaces.IVMUser)).User = User;

            ZALNERO.Interfaces.IAuthPolicies policy1 = null;

            // Uses the first choice if there is one; otherwise null is passed as the user
            // policies.
            if (User.ForgotPolicies != null && User.ForgotPolicies.Count > 0)
            {
                policy1 = User.ForgotPolicies[0];
            }

            (MFAuiprompt as ZALNERO.Interfaces.IVMSetUserAuthPolicies).ApplyPolicies(wsPolicies, policy1);

            (MFAuiprompt as ZALNERO.Interfaces.IVMSetUserAuthPolicies).ApplyPluginSettings(factory.CurrentConfiguration(), _callback);

            // Blocks while the prompt is shown, then returns its dialog result.
            return MFAuiprompt.ShowDialog();
        }

        #endregion authentication
    }
}
