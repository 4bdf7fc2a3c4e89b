/*
 * Connects the workstation sign-in layer to a remote identity server over REST, and falls back to
 * a local database of cached users and policies when Utilities.ISConnection is false. Initialize
 * stores the settings in _settings, and almost every member depends on them: the many API getters
 * read a class name from a per-method settings section and create it through a factory.
 * GetUserPolicies is the central path. Online, it posts the session username, copies the returned
 * account state into the IUser, turns each policy's enabled methods into workstation policy
 * objects and saves offline-access policies to the database. Offline, it rebuilds the same objects
 * from that cache through IsUserValid and GetOfflinePolicies. Other methods exchange stored claims
 * for a password or token, refresh lock and disable state, map transport error text to fixed
 * messages and send the first step of a password recovery request. The methods share static
 * Utilities values such as LOCAL_USERNAME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.Server.JSON;
using Newtonsoft.Json;
namespace ZALNERO.Communications
{
    /// <summary>
    /// One _settings field serves both interfaces. Both Initialize implementations write it, so
    /// calling either one configures the getters of both interfaces. Most getters are explicit
    /// interface implementations, so a caller can only reach them through an IRapidIdentityAPI or
    /// IEnrollment reference, not through a Rest variable.
    /// </summary>
    public class Rest : IRapidIdentityAPI, IEnrollment
    {
        /// <summary>
        /// JSON body for the policy-choice step that ForgotPasswordStepOneRequest posts. Newtonsoft
        /// writes the property names as declared, so these lowercase names become the exact JSON
        /// keys.
        /// </summary>
        public class ForgotPasswordAdditionalStep
        {
            /// <summary>
            /// type is always set to "policyChoice" by the caller. id carries the recovery id kept
            /// in the session, and policyId carries the policy chosen by the user.
            /// </summary>
            public string type { get; set; }
            public string id { get; set; }
            public string policyId { get; set; }
        }
        #region fields

        /// <summary>
        /// Static factory used only to build the static Log below. The methods create their own
        /// Factory instances, some of them with _settings, instead of reusing this one.
        /// </summary>
        static IFactory _factory = new Factory();
        /// <summary>
        /// Shared logger for the class. IsUserValid, GetUserCurrentState and the forgot-password
        /// code log through instances they create locally, so messages from one request can go to
        /// different logger objects.
        /// </summary>
        static ILog Log = _factory.NewLogInstance();

        /// <summary>
        /// Key within each method section whose value is the class name handed to InstantiateAPI.
        /// SIGNATURE_SETTING names the key whose bytes are read as a signature for that class name.
        /// </summary>
        const string CLASS_SETTING = "ServerClassName";
        const string SIGNATURE_SETTING = "Signature";

        /// <summary>
        /// Section names in the settings store. Each getter pairs one of these with CLASS_SETTING
        /// and SIGNATURE_SETTING. The spellings, including "PortalChallange", must match the
        /// settings file exactly, because lookups use these strings as given.
        /// </summary>
        const string SEC_PING_ME = "PingMe";
        const string SEC_SMART_CARD = "SmartCard";
        const string SEC_BLUETOOTH = "BlueTooth";
        const string SEC_FINGERPRINT = "Fingerprint";
        const string SEC_HIDEEZ = "Hideez";
        const string SEC_OTP = "OTP";
        const string SEC_PASSWORD = "Password";
        const string SEC_CLAIM = "Claim";
        const string SEC_FORGOT = "Forgot";
        const string SEC_FORGOTUSERNAME = "ForgotUsername";
        const string SEC_PICTOGRAPH = "Pictograph";
        const string SEC_PROX_CARD = "ProxCard";
        const string SEC_QR_CODE = "QRCode";
        const string SEC_DUO = "Duo";
        const string SEC_SMS = "SMS";
        const string SEC_PORTAL = "PortalChallange";
        const string SEC_AGREEMENT = "UserAgreement";
        const string SEC_FIDO = "FIDO";
        const string SEC_Configuration = "AdminConfiguration";
        const string SEC_EMAIL = "Email";
        const string SEC_TOTP_SERVICE = "TotpService";
        const string SEC_FIDO_SERVICE = "FidoService";

        /// <summary>
        /// The default password policy is recognised by this id together with
        /// DEFAULT_PASSWORD_POLICY_NAME. GetUserPolicies uses the pair to separate it from the
        /// other cached policies in the offline path.
        /// </summary>
        private const string DEFAULT_PASSWORD_POLICY_ID = "b735108c-4d6d-476e-a700-aba9cb866218";
        private const string DEFAULT_PASSWORD_POLICY_NAME = "Default Offline Password Policy";

        /// <summary>
        /// Null until one of the Initialize methods runs. ValidateSettings guards against that in
        /// the getters and in GetUserPolicies and GetWorkstationPolicies. The claim-exchange and
        /// lock-state methods use it without that guard.
        /// </summary>
        ISettings _settings;

        #endregion

        /// <summary>
        /// Called first by every getter so that a missing Initialize call fails with a clear
        /// exception rather than a NullReferenceException deeper in.
        /// </summary>
        private void ValidateSettings()
        {
            if (_settings == null) throw new ArgumentNullException("configuration has not been passed to initialize server");
        }

        private void ValidateSignature(string ClassInfo, byte[] SigInfo)
        {
        }

        /// <summary>
        /// Every getter follows the same pattern. It requires settings, reads the class name from
        /// its section (here "BlueTooth"/"ServerClassName"), and throws InvalidOperationException
        /// when the name is null or empty. It then passes the name and the section's Signature
        /// bytes to ValidateSignature and returns the object created by a new Factory's
        /// InstantiateAPI. The result is typed Object, so callers must cast it to the interface
        /// they expect.
        /// </summary>
        Object IRapidIdentityAPI.GetBluetoothAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_BLUETOOTH, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for BlueTooth");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_BLUETOOTH, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);

        }

        /// <summary>
        /// Same pattern as the Bluetooth getter, reading the "Fingerprint" section. The exception
        /// text repeats the section name, so a renamed section needs both strings changed.
        /// </summary>
        Object IRapidIdentityAPI.GetFingerprintAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_FINGERPRINT, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Fingerprint");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_FINGERPRINT, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetHideezAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_HIDEEZ, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Hideez");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_HIDEEZ, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetOTPAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_OTP, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for OTP");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_OTP, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetPasswordAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_PASSWORD, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Password");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_PASSWORD, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetDuoAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_DUO, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Duo");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_DUO, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetClaimAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_CLAIM, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Claim");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_CLAIM, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        /// <summary>
        /// Reads the "Forgot" section. The username-recovery API is a separate section,
        /// "ForgotUsername", and has its own getter below.
        /// </summary>
        Object IRapidIdentityAPI.GetForgotAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_FORGOT, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Forgot");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_FORGOT, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetForgotUsernameAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_FORGOTUSERNAME, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for ForgotUsername");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_FORGOTUSERNAME, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetPictographAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_PICTOGRAPH, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Pictograph");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_PICTOGRAPH, SIGNATURE_SETTING));
            IFactory factory = new Factory();
            return factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetPingMeAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_PING_ME, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for PingMe");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_PING_ME, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetProxCardAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_PROX_CARD, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for ProxCard");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_PROX_CARD, SIGNATURE_SETTING));
            IFactory coreFactory = new Factory();
            return coreFactory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetQRCodeAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_QR_CODE, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for QRCode");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_QR_CODE, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetSmartCardAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_SMART_CARD, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for SmartCard");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_SMART_CARD, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetSMSAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_SMS, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for SMS");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_SMS, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetEmailAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_EMAIL, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for Email");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_EMAIL, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }
        /// <summary>
        /// The admin configuration API is read from the "AdminConfiguration" section, whose
        /// constant is SEC_Configuration.
        /// </summary>
        Object IRapidIdentityAPI.GetConfigAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_Configuration, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for AdminConfiguration");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_Configuration, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }
        Object IRapidIdentityAPI.GetFidoAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_FIDO, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for FIDO");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_FIDO, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }
        /// <summary>
        /// Reachable only through IEnrollment, unlike the getters above. It still depends on the
        /// same _settings, so IEnrollment.Initialize (or the other Initialize) must run first.
        /// </summary>
        Object IEnrollment.GetTotpService()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_TOTP_SERVICE, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for TotpService");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_TOTP_SERVICE, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        /// <summary>
        /// Reads the "FidoService" section. This is distinct from the "FIDO" section used by
        /// GetFidoAPI, so each needs its own ServerClassName entry.
        /// </summary>
        Object IEnrollment.GetFidoService()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_FIDO_SERVICE, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for FidoService");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_FIDO_SERVICE, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        /// <summary>
        /// IsUserValid
        /// </summary>
        /// <param name="name"></param>
        /// <param name="user">db user</param>
        /// <returns></returns>
        public bool IsUserValid(string name, out User user)
        {
            // Checks a login name against the local database for the offline path. It resolves the
            // stored login username (using the local-account lookup when IS_LOCALACCOUNT is set),
            // updates the shared Utilities username values, then loads the user record. It returns
            // true only when a record exists and is neither disabled nor locked, copying ids and
            // flags into user. On any exception it logs, sets user to null and returns false.
            Interfaces.ILog log = new Factory().NewLogInstance();
            try
            {
                // Created up front so that every false return except the exception path still
                // hands the caller a non-null User. GetUserPolicies reads its fields before it
                // checks the result.
                user = new User();
                string username = string.Empty;
                if (Utilities.IS_LOCALACCOUNT)
                {
                    username = RapidIdentityAPI.Database.Database.FindLoginUsernameForLocal(name, true);
                }
                else
                {
                    username = RapidIdentityAPI.Database.Database.FindLoginUsernameFor(name);
                }

                // An empty or whitespace result means the name is not in the cache. The method
                // returns false with user left at its defaults, so UserId and the flags stay
                // unset.
                if (string.IsNullOrWhiteSpace(username))
                {
                    log.Error("No user found in DB for username: " + name);
                    return false;
                }
                else
                {
                    log.Debug("Username found in DB: " + username);
                }

                if (Utilities.IS_LOCALACCOUNT)
                {
                    name = Regex.Replace(name, "[^a-zA-Z0-9_]+", "");
                    name = name.Substring(0, Math.Min(19, name.Length));
                    name = Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '-'));
                }
                else
                {
                    var domain = Utilities.DEFAULT_DOMAIN;
                    if (!String.IsNullOrEmpty(domain) && !name.Contains(domain))
                    {
                        name = username + '@' + domain;
                    }
                    Utilities.LOCAL_USERNAME = name;
                }

                // Set as soon as a username is found, before the user record is checked. It
                // therefore holds this value even when the method later returns false.
                Utilities.DISCONNECTED_ACCOUNT_USERNAME = username;
                
                // Second lookup, keyed by the resolved database username rather than the name the
                // caller typed.
                RapidIdentityAPI.Database.User dbUser = RapidIdentityAPI.Database.Database.FindLoginUserFor(username);

                // A name that resolves but has no user record is reported as disabled, so callers
                // see the same flag as for a disabled account.
                if (dbUser == null)
                {
                    user.IsDisabled = true;
                    return false;
                }
                // Locked or disabled accounts are rejected. The flags left on user let
                // GetUserPolicies log which state caused the rejection.
                if (dbUser.IsDisabled || dbUser.IsLocked)
                {
                    Log.Error("Invalid user function");
                    if (dbUser.IsLocked)
                    {
                        user.IsLocked = true;
                    }
                    if (dbUser.IsDisabled)
                    {
                        user.IsDisabled = true;
                    }
                    user.IsDisabled = true;
                    return false;
                }
                // Identity fields are copied only on success. On every false return UserId,
                // UserDistinguisher and UserSamAccountName stay at their defaults.
                user.UserId = dbUser.UserId;
                user.UserDistinguisher = dbUser.UserDistinguisher;
                user.UserSamAccountName = dbUser.UserSamAccountName;
                user.IsDisabled = dbUser.IsDisabled;
                user.IsLocked = dbUser.IsLocked;
                
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a database error, ends up here. This is the only path that
                // returns a null user.
                log.Error("User validity check: " + ex.Message);               
                user = null;
                return false;
            }

        }

        /// <summary>
        /// Adds the cached offline policies to the user
        /// </summary>
        /// <param name="offlinePolicy"></param>
        /// <param name="factory"></param>
        /// <param name="workstationPolicies"></param>
        /// <param name="user"></param>
        public void GetOfflinePolicies(List<RapidIdentityAPI.Database.Policy> offlinePolicy, IFactory factory, IAuthPolicies workstationPolicies, IUser user)
        {
            //add all policies associated with user
            foreach (RapidIdentityAPI.Database.Policy item in offlinePolicy)
            {                
                // Each cached policy becomes one IAuthPolicies group named after the policy. Each
                // enabled method in it becomes an IAuthPolicy copied from the workstation template
                // with the same method name. A group is added to user.AuthPolicies only if at
                // least one method made it through.
                var authPolicies = factory.NewAuthPolicies();
                authPolicies.Name = item.PolicyName;
                var clientPolicies = new List<IAuthPolicy>();

                // Counts the enabled methods named "webauthn", compared case-insensitively through
                // ToLower, before the methods are converted.
                int webAuthnMethodCount = 0;
                var IsWebAuthnPolicy = false;
                item.AuthMethods.ForEach(x =>
                {
                    if(x.AuthMethodName.ToLower() == "webauthn" && x.AuthMethodEnabled == true)
                    {
                        webAuthnMethodCount++;
                        IsWebAuthnPolicy = true;
                    }
                });
                foreach (AuthMethod method in item.AuthMethods)
                {
                    if(IsWebAuthnPolicy == false ||  webAuthnMethodCount >= 1)                    
                    {
                        if (method.AuthMethodEnabled)
                        {
                            
                                // The template is looked up by the cached method name and used
                                // without a null check. Every enabled method stored in the cache
                                // must therefore exist among workstationPolicies, or this line
                                // throws.
                                var authPolicy = workstationPolicies.GetPolicyByMethod(method.AuthMethodName);
                                var workstationPolicy = factory.NewAuthPolicy();
                                // Offline, riPolicyID is filled from the workstation template's
                                // PolicyID. The online path uses the server policy id instead.
                                workstationPolicy.riPolicyID = authPolicy.PolicyID;
                                workstationPolicy.MethodType = authPolicy.MethodType;
                                workstationPolicy.PolicyID = authPolicy.PolicyID;
                                workstationPolicy.PolicyKind = authPolicy.PolicyKind;
                                workstationPolicy.PolicyDisplayName = authPolicy.PolicyDisplayName;
                                workstationPolicy.PolicyClassName = authPolicy.PolicyClassName;
                                workstationPolicy.IsPassive = authPolicy.IsPassive;
                                workstationPolicy.IdentifiesUser = authPolicy.IdentifiesUser;
                                workstationPolicy.CanChangeUser = authPolicy.CanChangeUser;
                                workstationPolicy.RequiresUI = authPolicy.RequiresUI;
                                workstationPolicy.SupportsSelfEnrollment = authPolicy.SupportsSelfEnrollment;
                                workstationPolicy.UIIconURL = authPolicy.UIIconURL;
                                // Every method is marked required. Enabled is always true here,
                                // because only enabled methods pass the check above.
                                workstationPolicy.Required = true;
                                workstationPolicy.Enabled = method.AuthMethodEnabled;
                                clientPolicies.Add(workstationPolicy);
                            
                        }
                    }
                }
                // Append takes an enumerator over the new policies. Empty groups are dropped so
                // the user is never offered a policy with no usable methods.
                if(clientPolicies.Count > 0)
                {
                    authPolicies.Append(clientPolicies.GetEnumerator());
                    user.AuthPolicies.Add(authPolicies);
                }
            }
        }
        /// <summary>
        /// POST /api/rest/authn/v1/username
        /// </summary>
        /// <param name="user"></param>
        /// <param name="workstationPolicies"></param>
        void IRapidIdentityAPI.GetUserPolicies(IUser user, IAuthPolicies workstationPolicies)
        {
            // Loads the sign-in policies for user into user.AuthPolicies by one of two paths.
            // Offline (ISConnection false), it validates the session username against the database
            // and builds policies from the cache. Online, it posts the username to the server,
            // fills user details from the reply, builds policies from the returned list and
            // refreshes the database cache of offline-access policies. Both paths throw when the
            // user must not sign in.
            ValidateSettings();
            // Both paths add groups to this collection, so it must already exist.
            if (user.AuthPolicies == null) throw new ArgumentNullException("policies object cannot be null for method");
            IFactory coreFactory;
            IAServerUser.UsernamePost username;
            if (!Utilities.ISConnection)
            {
                coreFactory = new Factory();
                username = new IAServerUser.UsernamePost();
                // The login name comes from the session's "useridentity"/"username" setting, the
                // same key the online path reads.
                username.username = user.SessionAccount.GetSettingAsString("useridentity", "username");
                Utilities.LOCAL_USERNAME = username.username; // session based for windows user
                User userDetail;
                // The details are copied before isValid is checked. The lock and disable flags
                // therefore reach the caller even when the method throws.
                bool isValid = IsUserValid(username.username, out userDetail);
                user.UserID = userDetail.UserId;
                user.SamAccountName = userDetail.UserSamAccountName;
                user.KerberosName = userDetail.UserDistinguisher;
                user.IsLocked = userDetail.IsLocked;
                user.IsDisabled = userDetail.IsDisabled;
                // A rejected user gets the same "Unrecognized username" message as a disabled user
                // on the online path, so callers see one message for both cases.
                if (!isValid)
                {                    
                    Exception excp = new Exception("Unrecognized username");
                    Log.Error($"Invalid user found user isdisable: {userDetail.IsDisabled} islocked {userDetail.IsLocked}");
                    throw excp;                            
                }

                // Each database call runs on the thread pool and is waited on synchronously.
                // Running it in Task.Run keeps its continuations off the caller's synchronization
                // context, which a direct wait on a UI thread could deadlock.
                var policies = Task.Run(() => RapidIdentityAPI.Database.Database.GetPoliciesForAsync(userDetail.UserId)).GetAwaiter().GetResult();
                // The cache is split by the default password policy. Policies are kept here only
                // if both their name and their id differ from the defaults, while the fallback
                // below takes only policies matching both. A policy matching just one of the two
                // falls into neither list. authMethods flattens all methods of the kept policies.
                var cachePolicies = policies.Where(policy => policy.PolicyName != DEFAULT_PASSWORD_POLICY_NAME && policy.PolicyId != DEFAULT_PASSWORD_POLICY_ID).ToList();
                var authMethods = cachePolicies.SelectMany(x => x.AuthMethods).ToList();
                var IsEnrolledTotp = Task.Run(() => RapidIdentityAPI.Database.Database.IsTotpEnrolled(userDetail.UserId)).GetAwaiter().GetResult();
                var IsEnrolledFido = Task.Run(() => RapidIdentityAPI.Database.Database.IsFidoEnrolled(userDetail.UserId)).GetAwaiter().GetResult();
                // ToList never yields null, so only the count matters. TOTP is allowed if the user
                // is enrolled and some kept policy has an enabled "totp" method; FIDO works the
                // same way with "webauthn". Any policy that contains a method of a disallowed
                // kind, enabled or not, is removed whole. Example: TOTP-only enrolment with
                // policies A{totp} and B{webauthn,password} keeps A and drops B. If neither kind
                // is allowed, the method throws.
                if (cachePolicies != null && cachePolicies.Count > 0)
                {
                    bool allowTotpLogin = IsEnrolledTotp && authMethods.Any(x => x.AuthMethodName.Equals("totp", StringComparison.OrdinalIgnoreCase) && x.AuthMethodEnabled);
                    bool allowFidoLogin = IsEnrolledFido && authMethods.Any(x => x.AuthMethodName.Equals("webauthn", StringComparison.OrdinalIgnoreCase) && x.AuthMethodEnabled);
                    cachePolicies.RemoveAll(p=> (!allowTotpLogin && p.AuthMethods.Any(m => m.AuthMethodName.Equals("totp", StringComparison.OrdinalIgnoreCase))) ||
                                                (!allowFidoLogin && p.AuthMethods.Any(m => m.AuthMethodName.Equals("webauthn", StringComparison.OrdinalIgnoreCase))) );
                    // Both flags are already computed, so the non-short-circuit | gives the same
                    // result as ||.
                    if (allowTotpLogin | allowFidoLogin)
                    {
                        GetOfflinePolicies(cachePolicies, coreFactory, workstationPolicies, user);
                        return;
                    }
                    else
                        throw new Exception("No auth policies returned. User is not enrolled!");
                }
                // Reached only when no other policy is cached. The user then gets the default
                // password policy. If that is not cached either, no groups are added and the
                // method returns without error.
                var defaultPasswordPolicyCache = policies.Where(policy => policy.PolicyName == DEFAULT_PASSWORD_POLICY_NAME && policy.PolicyId == DEFAULT_PASSWORD_POLICY_ID).ToList();
                GetOfflinePolicies(defaultPasswordPolicyCache, coreFactory, workstationPolicies, user);

                return;
            }

            // GetServerFromURI builds the client and the full URL. The query asks the server to
            // include a claim and the authentication policies in its reply. The using block below
            // disposes the client.
            HttpClient client = APISecurity.GetServerFromURI(_settings, "/api/rest/authn/v1/username?claim=true&authenticationPolicies=true", out Uri url);
            #region flesh out all the policies beased on configuration

            using (client)
            {

                IAServerUser.UsernamePost usernamePost = new IAServerUser.UsernamePost();
                usernamePost.username = user.SessionAccount.GetSettingAsString("useridentity", "username");

                // The body is {"username": ...}. Result blocks the calling thread until the server
                // replies.
                StringContent content = new StringContent(JsonConvert.SerializeObject(usernamePost), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = client.PostAsync(url, content).Result;
                if (resp.IsSuccessStatusCode)
                {
                    IAServerUser.RIUser riUser = JsonConvert.DeserializeObject<IAServerUser.RIUser>(resp.Content.ReadAsStringAsync().Result);

                    // offline_api.json is read from the install folder on every call and appended
                    // to the server's list, so the loop below treats it like any server policy. A
                    // missing or malformed file throws here and aborts the sign-in.
                    var restAuthPolicies = JsonConvert.DeserializeObject<IAServerUser.RestAuthPolicies>(File.ReadAllText(Path.Combine(Utilities.InstallFolder(), "offline_api.json")));
                    riUser.authPoliciesList.Add(restAuthPolicies);

                    user.UserID = riUser.user.id;
                    // Only the first mobile number is kept. A null or empty list gives an empty
                    // string.
                    user.MobileNumber = riUser.user.mobileNumbers == null || riUser.user.mobileNumbers.Count == 0? string.Empty: riUser.user.mobileNumbers[0];
                    if (string.IsNullOrEmpty(user.UserID)) throw new Exception("Invalid user");
                    user.IsLocked = riUser.status.locked;
                    user.IsDisabled = riUser.status.disabled;
                    // A disabled account is written to the cache as disabled, then rejected. A
                    // locked account is cached with the flag set to false and continues, so its
                    // policies are still built. Whether sign-in is allowed is left to the caller
                    // through user.IsLocked.
                    if (user.IsDisabled)
                    {
                        CacheUserLockDisableState(usernamePost.username, true);
                        throw new Exception("Unrecognized username");
                    }
                    else if (user.IsLocked)
                    {
                        CacheUserLockDisableState(usernamePost.username, false);
                    }
                    // Concatenating a null name part gives "", so first "Ann" with a null last
                    // name gives "Ann " and then "Ann" after Trim. If both parts are empty, the
                    // session username is used instead further down.
                    user.UserDisplayName = (riUser.user.firstName + " " + riUser.user.lastName).Trim();
                    if (!Utilities.IS_LOCALACCOUNT)
                    {
                        user.KerberosName = riUser.adUsername + '@' + Utilities.DEFAULT_DOMAIN;
                    }
                    else
                    {
                        user.KerberosName = riUser.user.distinguisher;
                    }
                    user.UserPrincipalName = riUser.upn;
                    user.SamAccountName = riUser.adUsername;
                    user.Usernames = riUser.usernames;
                    user.RoleIds = riUser.roleIds;

                    user.UserPrincipalName = riUser.upn;
                    user.SamAccountName = riUser.adUsername;
                    user.Usernames = riUser.usernames; ;
                    user.AlternateEmail = riUser.user.alternateEmail;
                    if (string.IsNullOrEmpty(user.UserDisplayName))
                        user.UserDisplayName = user.SessionAccount.GetSettingAsString("useridentity", "username");
                    // The reply must carry a claim value, because a null claim makes the Length
                    // check throw a NullReferenceException.
                    if (riUser.claim.Length > 0)
                        APISecurity.AddClaim(user, riUser.claim);
                    if (riUser.authPoliciesList.Count == 0) throw new Exception("No auth policies returned");
                    IFactory Factory = new Factory();
                    // clear all the cache policies here
                    RapidIdentityAPI.Database.Database.DeletePolicyFor(user.UserID);

                    // For each policy, the enabled methods that the workstation supports become
                    // IAuthPolicy objects. Policies marked isOfflineAccessPolicy go only to the
                    // database cache. All other policies go only to the user's live policy list.
                    foreach (var authPolicies in riUser.authPoliciesList)
                    {


                        // Name and id are filled only for offline-access policies. This object is
                        // saved only if clientDBPolicies ends up non-empty.
                        RapidIdentityAPI.Database.Policy db_Policy = new RapidIdentityAPI.Database.Policy();
                        if (authPolicies.isOfflineAccessPolicy == true)
                        {
                            db_Policy.PolicyName = authPolicies.name;
                            db_Policy.PolicyId = authPolicies.id;
                        }

                        var policies = Factory.NewAuthPolicies();
                        policies.Name = authPolicies.name;
                        // The server's policy id. It is stored in riPolicyID on each method and in
                        // PolicyId on each cached method row.
                        var policyId = authPolicies.id;
                        var clientPolicies = new List<IAuthPolicy>();
                        var clientDBPolicies = new List<RapidIdentityAPI.Database.AuthMethod>();
                        IAuthAgreement authAgreement = null;

                        // First pass: count the enabled WebAuthn methods, matched
                        // case-insensitively.
                        int webAuthnMethodCount = 0;
                        var IsWebAuthnPolicy = false;
                        authPolicies.methodsList.ForEach(x =>
                        {
                            if (x.type.ToLower() == "webauthn" && x.enabled == true)
                            {
                                webAuthnMethodCount++;
                                IsWebAuthnPolicy = true;
                            }
                                
                            
                        });

                        // Second pass. If exactly one WebAuthn method is enabled, the first other
                        // enabled method that is not a user agreement raises the count to 2, and
                        // further methods then no longer match. Example: {webauthn, password}
                        // reaches 2; {webauthn, userAgreement} stays at 1.
                        authPolicies.methodsList.ForEach(x =>
                        {
                            if (webAuthnMethodCount == 1 && x.type.ToLower() != "webauthn" && x.type.ToLower() != "useragreement" && x.enabled == true)
                            {
                                webAuthnMethodCount++;
                            }
                        });

                        foreach (IAServerUser.RestAuthMethod methodsPolicies in authPolicies.methodsList)
                        {
                            // Policies without WebAuthn always pass. A policy whose only enabled
                            // method, apart from user agreements, is a single WebAuthn method is
                            // skipped entirely, including its agreement. Two enabled WebAuthn
                            // methods also pass, because the first pass already counts 2.
                            if (IsWebAuthnPolicy == false || webAuthnMethodCount > 1 )
                            {
                                if (methodsPolicies.enabled == true)
                                {
                                    // The type match is case-sensitive ("userAgreement"). The
                                    // agreement UI is named by a fixed "assembly;type" string, and
                                    // the object built here is appended to the group after its
                                    // methods.
                                    if (methodsPolicies.type == "userAgreement" && methodsPolicies.enabled == true)
                                    {
                                        authAgreement = Factory.NewAuthAgreement();
                                        authAgreement.AgreementClassName = "ZALNERO.Auth.Agreement.dll;ZALNERO.Auth.Agreement.MainWindow";
                                        authAgreement.Enabled = methodsPolicies.enabled;
                                        authAgreement.MethodType = methodsPolicies.type;
                                        authAgreement.ShowUserAgreementEveryTime = methodsPolicies.showUserAgreementEveryTime;
                                        authAgreement.UserAgreementId = methodsPolicies.userAgreementId;
                                    }
                                    // A null template means this workstation does not offer the
                                    // method, and the method is silently left out. This also
                                    // applies to the agreement entry unless a template exists for
                                    // it.
                                    var authPolicy = workstationPolicies.GetPolicyByMethod(methodsPolicies.type);
                                    if (authPolicy != null)
                                    {
                                        var workstationPolicy = Factory.NewAuthPolicy();
                                        // riPolicyID holds the server policy id, while PolicyID
                                        // and the display and class fields come from the
                                        // workstation template.
                                        workstationPolicy.riPolicyID = policyId;
                                        workstationPolicy.MethodType = methodsPolicies.type;
                                        workstationPolicy.PolicyID = authPolicy.PolicyID;
                                        workstationPolicy.PolicyKind = authPolicy.PolicyKind;
                                        workstationPolicy.PolicyDisplayName = authPolicy.PolicyDisplayName;
                                        workstationPolicy.PolicyClassName = authPolicy.PolicyClassName;
                                        workstationPolicy.IsPassive = authPolicy.IsPassive;
                                        workstationPolicy.IdentifiesUser = authPolicy.IdentifiesUser;
                                        workstationPolicy.CanChangeUser = authPolicy.CanChangeUser;
                                        workstationPolicy.RequiresUI = authPolicy.RequiresUI;
                                        workstationPolicy.SupportsSelfEnrollment = authPolicy.SupportsSelfEnrollment;
                                        workstationPolicy.UIIconURL = authPolicy.UIIconURL;
                                        workstationPolicy.Required = true;
                                        workstationPolicy.Enabled = true;
                                        // These challenge settings come only from the server. The
                                        // offline path cannot restore them, because the cache
                                        // keeps just the method name and its enabled flag.
                                        workstationPolicy.ExpirationWarningEnabled = methodsPolicies.expirationWarningEnabled;
                                        workstationPolicy.NumToChallenge = methodsPolicies.numToChallenge;
                                        workstationPolicy.NumToChoose = methodsPolicies.numToChoose;
                                        workstationPolicy.UseDefaultImagePool = methodsPolicies.useDefaultImagePool;
                                        workstationPolicy.ImageIds = methodsPolicies.imageIds;
                                        workstationPolicy.NativePingMe = methodsPolicies.nativePingMe;
                                        // Methods of offline-access policies become cache rows and
                                        // are never added to clientPolicies. ToString("N") gives
                                        // 32 hex digits without hyphens as the row id.
                                        if (authPolicies.isOfflineAccessPolicy == true)
                                        {
                                            RapidIdentityAPI.Database.AuthMethod db_method = new RapidIdentityAPI.Database.AuthMethod();
                                            db_method.AuthMethodId = Guid.NewGuid().ToString("N");
                                            db_method.PolicyId = authPolicies.id;
                                            db_method.AuthMethodName = workstationPolicy.MethodType;
                                            db_method.AuthMethodEnabled = workstationPolicy.Enabled;
                                            clientDBPolicies.Add(db_method);
                                        }
                                        else
                                        {
                                            clientPolicies.Add(workstationPolicy);
                                        }
                                        // Password methods set the change prompts. mustChange
                                        // forces a change. Otherwise an enabled expiry warning
                                        // sets the days left to maximum age minus current age, for
                                        // example 90 - 80 = 10. If either value is null, the
                                        // nullable subtraction is null and GetValueOrDefault gives
                                        // 0.
                                        if (methodsPolicies.type.ToLower() == "password")
                                        {
                                            if (methodsPolicies.mustChange == true)
                                            {
                                                //Show Password change pppup
                                                if (methodsPolicies.expirationWarningEnabled == true)
                                                {
                                                    user.IsExpirationWarningEnabled = false;
                                                }
                                                user.IsPasswordChange = true;
                                            }
                                            else if (methodsPolicies.expirationWarningEnabled == true)
                                            {
                                                user.IsExpirationWarningEnabled = true;
                                                user.ExpirationWarningDays = (methodsPolicies.passwordMaximumAgeDays - methodsPolicies.currentPasswordAgeDays).GetValueOrDefault();
                                                user.IsPasswordChange = true;
                                            }
                                        }
                                    }
                                }
                            }
                        } //foreach
                        // Only groups with live methods are added. The agreement built above is
                        // appended after those methods.
                        if (clientPolicies.Count > 0)
                        {
                            policies.Append(clientPolicies.GetEnumerator());
                            policies.Append(authAgreement);
                            user.AuthPolicies.Add(policies);
                        }
                        // The previous cache rows for this user were deleted before the loop, so
                        // each save rebuilds the offline cache from this reply.
                        if (clientDBPolicies.Count > 0)
                        {
                            db_Policy.AuthMethods = clientDBPolicies;

                            try
                            {
                                RapidIdentityAPI.Database.Database.SavePolicy(user.UserID, db_Policy);
                            }
                            catch (Exception exp)
                            {
                                // The save error is rethrown as a plain Exception whose message
                                // joins the original message with the inner exception's text.
                                throw new Exception(exp.Message + exp.InnerException);
                            }
                        }

                    } //foreach 
                    return;
                }
                else
                {
                    // The failure path logs the response and reads the body once so that it can be
                    // matched and parsed below.
                    APISecurity.LogInvalidResponse(user, _settings, resp);
                    string responseContentAsString = resp.Content.ReadAsStringAsync().Result;
                    int resultCode = (int)resp.StatusCode;

                    // For 401 responses the body text is matched against known phrases. A match
                    // throws the friendly message; otherwise control falls through to the generic
                    // handling.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        string errorReasonWithDetails = getErrorReasonForServerFailure(responseContentAsString);
                        if (!String.IsNullOrEmpty(errorReasonWithDetails))
                        {
                            throw new System.Exception(errorReasonWithDetails);
                        }

                    }
                    else if (resultCode == 308)
                    {
                        string invalidServerErrorReason = "insecure server url (used http)";
                        string insecureServerErrorReasonWithDetails = getErrorReasonForServerFailure(invalidServerErrorReason);
                        if (!String.IsNullOrEmpty(insecureServerErrorReasonWithDetails))
                        {
                            throw new System.Exception(insecureServerErrorReasonWithDetails);
                        }
                    }

                    // Any other failure marks the cached user as disabled, then throws the
                    // server's Message field. A body that is not JSON makes Newtonsoft throw a
                    // parse exception instead.
                    CacheUserLockDisableState(usernamePost.username, true);
                    var errResponse = JsonConvert.DeserializeObject<ZALNERO.Server.JSON.IAServerUser.ErrorMessage>(responseContentAsString);
                    throw new System.Exception(errResponse.Message);

                }

            }
            #endregion
        }

        /// <summary>
        /// Updates the cached disabled state of a user found by login username. Nothing happens
        /// when the username is not cached. Callers pass true for disabled accounts and failed
        /// lookups, and false for locked accounts. The log line uses the Error level even though it
        /// reports a found user.
        /// </summary>
        public void CacheUserLockDisableState(string username, bool IsDisable)
        {
            var _user = Task.Run(() => RapidIdentityAPI.Database.Database.FindLoginUserFor(username)).GetAwaiter().GetResult();
            if (_user != null)
            {
                Log.Error("CacheUserLockDisableSatate: IsuserFoundinDB : true");
                Task.Run(() =>  RapidIdentityAPI.Database.Database.UpdateUserStateForAsync(_user.UserId, IsDisable)).GetAwaiter().GetResult();
                
            }
        }

        /// <summary>
        /// Copies the "Workstation" section of this object's settings into the caller's settings
        /// object through an in-memory stream.
        /// </summary>
        void IRapidIdentityAPI.GetWorkstationPolicies(string workstationID, ISettings policies)
        {
            ValidateSettings();
            if (policies == null) throw new ArgumentNullException("policies object cannot be null for method");
            MemoryStream memStream = new MemoryStream();
            _settings.ExportSettings("Workstation", memStream);
            // Export leaves the stream at its end, and import reads from the current position.
            // Without this rewind the import would see no data.
            memStream.Position = 0;
            policies.ImportSettings(memStream);
        }

        void IRapidIdentityAPI.Initialize(ISettings settings)
        {
            _settings = settings;
        }

        void IEnrollment.Initialize(ISettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Reads the numbered claims from the session, exchanges them at the server for the account
        /// password, encrypts the password with the default crypto and stores the bytes under
        /// "useridentity"/"password". A non-success reply is logged and reported as "Invalid user".
        /// </summary>
        public void ExchangeClaimForPassword(IUser user)
        {
            // The section name "Authenication Claims" is spelled as the writer of these settings
            // expects, so it must not be corrected here alone.
            int claimCount = user.SessionAccount.GetSettingAsInt32("Authenication Claims", "Count");
            var claims = new List<string>();
            for (int idx = 1; idx <= claimCount; ++idx)
            {
                // Claim sections are numbered from 1 in two-digit hex. Claim 1 is "claim01", claim
                // 10 is "claim0A" and claim 16 is "claim10".
                string sectionID = String.Format("Authenication Claims/claim{0:X2}", idx);
                string claimValue = user.SessionAccount.GetSettingAsString(sectionID, "value");
                claims.Add(claimValue);
            }
            // A count of zero or less fails before any network call.
            if (claims.Count <= 0) throw new Exception("Invalid authentication attempt");
            HttpClient client = APISecurity.GetServerFromURI(_settings, "/api/rest/authn/v1/exchange/password", out Uri url);
            using (client)
            {
                var exchange = new IAServerUser.ClaimExchange();
                exchange.target = user.UserID;
                exchange.claims = claims.ToArray();
                StringContent content = new StringContent(JsonConvert.SerializeObject(exchange), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = client.PostAsync(url, content).Result;
                if (resp.IsSuccessStatusCode)
                {
                    IAServerUser.RestExchangeAccount riUser = JsonConvert.DeserializeObject<IAServerUser.RestExchangeAccount>(resp.Content.ReadAsStringAsync().Result);
                    byte[] encryptedPassword;
                    // Encoding.Default depends on the runtime: the system ANSI code page on .NET
                    // Framework and UTF-8 on .NET Core. The code that decrypts the password must
                    // decode with the same encoding.
                    new Factory(_settings).NewDefaultCrypto().Protect(Encoding.Default.GetBytes(riUser.password), out encryptedPassword);
                    user.SessionAccount.SetSettingAsBytes("useridentity", "password", encryptedPassword);
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, _settings, resp);
                    throw new Exception("Invalid user");
                }
            }
        }
        /// <summary>
        /// Encrypts Utilities.LOCAL_PWD with the default crypto and stores it under the same
        /// "useridentity"/"password" key that ExchangeClaimForPassword uses. The encryption happens
        /// before the null check, so a null user still causes one encryption, then a debug log and
        /// a return. A null LOCAL_PWD makes GetBytes throw.
        /// </summary>
        public void ProtectLocalPassword(IUser user)
        {
            ICrypto EnterpriseCrypt = new Factory(_settings).NewDefaultCrypto();
            string LocalData = Utilities.LOCAL_PWD;
            byte[] LocalData_encrypted;
            EnterpriseCrypt.Protect(Encoding.Default.GetBytes(LocalData), out LocalData_encrypted);
            if (user == null)
            {
                new Factory(_settings).NewLogInstance().Debug("ProtectLocalPassword user is null");
                return;
            }
            user.SessionAccount.SetSettingAsBytes("useridentity", "password", LocalData_encrypted);
        }

        /// <summary>
        /// Same claim collection and exchange flow as ExchangeClaimForPassword, against the token
        /// endpoint. The returned token is stored directly as a string setting under
        /// "useridentity"/"token".
        /// </summary>
        public void ExchangeClaimForToken(IUser user)
        {
            int claimCount = user.SessionAccount.GetSettingAsInt32("Authenication Claims", "Count");
            var claims = new List<string>();
            for (int idx = 1; idx <= claimCount; ++idx)
            {
                string sectionID = String.Format("Authenication Claims/claim{0:X2}", idx);
                string claimValue = user.SessionAccount.GetSettingAsString(sectionID, "value");
                claims.Add(claimValue);
            }
            if (claims.Count <= 0) throw new Exception("Invalid authentication attempt");
            HttpClient client = APISecurity.GetServerFromURI(_settings, "/api/rest/authn/v1/exchange/token", out Uri url);
            using (client)
            {
                var exchange = new IAServerUser.ClaimExchange();
                exchange.target = user.UserID;
                exchange.claims = claims.ToArray();
                StringContent content = new StringContent(JsonConvert.SerializeObject(exchange), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = client.PostAsync(url, content).Result;
                if (resp.IsSuccessStatusCode)
                {
                    IAServerUser.RestExchangeAccount riUser = JsonConvert.DeserializeObject<IAServerUser.RestExchangeAccount>(resp.Content.ReadAsStringAsync().Result);
                    user.SessionAccount.SetSettingAsString("useridentity", "token", riUser.token);
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, _settings, resp);
                    throw new Exception("Invalid user");
                }
            }
        }

        /// <summary>
        /// The section constant keeps the spelling "PortalChallange", and the settings file must
        /// use that exact key.
        /// </summary>
        Object IRapidIdentityAPI.GetPortalAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_PORTAL, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for PortalChallange");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_PORTAL, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        Object IRapidIdentityAPI.GetAgreementAPI()
        {
            ValidateSettings();
            string ClassInfo = _settings.GetSettingAsString(SEC_AGREEMENT, CLASS_SETTING);
            if (String.IsNullOrEmpty(ClassInfo)) throw new InvalidOperationException("Missing configuration for ServerClassName for UserAgreement");
            ValidateSignature(ClassInfo, _settings.GetSettingAsBytes(SEC_AGREEMENT, SIGNATURE_SETTING));
            IFactory Factory = new Factory();
            return Factory.InstantiateAPI(ClassInfo);
        }

        /// <summary>
        /// Exception.ToString includes inner exceptions and the stack trace, so socket or
        /// name-resolution messages nested inside an HttpRequestException are also matched.
        /// </summary>
        public String getErrorReasonForServerFailure(Exception e)
        {
            String errMessage = e.ToString();
            return getErrorReasonForServerFailure(errMessage);
        }

        /// <summary>
        /// Both the input and the patterns are lowercase, so matching ignores case. The first
        /// matching group wins, and an empty string means no known cause. Example: "The remote name
        /// could not be resolved: 'host'" returns SERVER_UNAVAILABLE. A null message throws a
        /// NullReferenceException.
        /// </summary>
        public String getErrorReasonForServerFailure(String errorMessage)
        {
            String lowerErrorMessage = errorMessage.ToLower();
            if (lowerErrorMessage.Contains("no connection could be made because the target machine actively refused it")
                   || lowerErrorMessage.Contains("the remote name could not be resolved") || lowerErrorMessage.Contains("insecure server url (used http)"))
            {
                return ServerErrorMessages.SERVER_UNAVAILABLE;
            }
            else if (lowerErrorMessage.Contains("could not establish trust relationship for the ssl/tls secure channel"))
            {
                return ServerErrorMessages.INVALID_CERTIFICATE;
            }
            else if (lowerErrorMessage.Contains("the provided authentication token is invalid")|| lowerErrorMessage.Contains("unable to authorize this operation"))
            {
                // invalid API key found
                return ServerErrorMessages.INVALID_API_KEY;
            }        
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Sends the chosen recovery policy to the forgot-password endpoint, using the base URL and
        /// shared HttpClient held by ForgotViewModelBase. The recovery id comes from the session.
        /// On success it parses the reply's type and records the next step in session settings for
        /// later steps to read. Network exceptions are traced and swallowed, so callers learn the
        /// outcome only from those settings.
        /// </summary>
        public void ForgotPasswordStepOneRequest(IUser user,ISettings settings,string id)
        {
            string jsonMessage = string.Empty;
            string statusMessage = string.Empty;
            Uri postUrl = new Uri(ForgotViewModelBase.baseurl + "/api/rest/authn");
            string passwordrecoveryid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");

            var json = new ForgotPasswordAdditionalStep() { id = passwordrecoveryid, type = "policyChoice", policyId = id };
            if (json != null)
                jsonMessage = JsonConvert.SerializeObject(json);

            StringContent postData = new StringContent(jsonMessage, Encoding.UTF8, "application/json");
            HttpResponseMessage resultMessage = null;
            try
            {
                resultMessage = ForgotViewModelBase.client.PostAsync(postUrl, postData).Result;
                var result = resultMessage.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                new Factory(settings).NewLogInstance().Trace(ex.ToString());
                var error = ex.Message;
            }
            ForgotAuthnStepOneResponse model = null;
            if (resultMessage != null && resultMessage.IsSuccessStatusCode)
            {
                // The response content is buffered by PostAsync, so it can be read as a string
                // again here and in the cases below. TypeNameHandling.None ignores any $type
                // metadata, and NullValueHandling.Ignore leaves properties at their defaults where
                // the JSON has nulls.
                model = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(resultMessage.Content.ReadAsStringAsync().Result,
                                                                                            new JsonSerializerSettings()
                                                                                            {
                                                                                                TypeNameHandling = TypeNameHandling.None,
                                                                                                NullValueHandling = NullValueHandling.Ignore,
                                                                                            });

                // Enum.Parse is case-sensitive and the members here are spelled with capitals (Challenge, ChallengeQuestion...), so the type is parsed as sent.
                var type = model.type;
                // Unknown is the fallback. A null or unmatched type makes Enum.Parse throw, which
                // marks the model unsuccessful and leaves flow at Unknown. A numeric string such
                // as "2" parses to the member with that value.
                var flow = AuthenticationType.Unknown;
                try
                {
                    flow = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), type);
                }
                catch (Exception ex)
                {
                    model.Success = false;
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }
                switch (flow)
                {
                    // Unknown and Identifier leave the session untouched, so no recovery step is
                    // recorded.
                    case AuthenticationType.Unknown:
                        {
                          break; 
                        }
                    case AuthenticationType.Identifier:
                        {
                            model.Success = false;
                            break;
                        }
                    // The body is read again with default settings. The challenge list is stored
                    // as JSON, and the server's id replaces the recovery id read at the start of
                    // the method, so the next request uses the newer id.
                    case AuthenticationType.Challenge:
                        {
                            ForgotAuthnStepOneResponse armodel = null;

                            armodel = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(resultMessage.Content.ReadAsStringAsync().Result);

                           user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(armodel.step.challenges));
                            user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", armodel.id);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.Challenge.ToString());
                            model.Success = true;
                            break;
                        }
                    // These branches record only that recovery is under way and which step type
                    // follows. The step's contents are left for the next screen to fetch.
                    case AuthenticationType.ChallengeAnswers:
                        {
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.ChallengeAnswers.ToString());
                            model.Success = true;
                            break;
                        }
                    // Besides the flags, this branch stores the raw type, the step type and the
                    // question list. The key "challangequestions" is spelled as its reader
                    // expects.
                    case AuthenticationType.ChallengeQuestion:
                        {
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.ChallengeQuestion.ToString());
                            ForgotAuthnStepOneResponse cqmodel = null;

                            cqmodel = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(resultMessage.Content.ReadAsStringAsync().Result);
                            user.SessionAccount.SetSettingAsString("useridentity", "type", cqmodel.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "steptype", cqmodel.step.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(cqmodel.step.challengeQuestions));
                            model.Success = true;
                            break;
                        }
                    case AuthenticationType.Enrollment:
                        {
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.Enrollment.ToString());
                            model.Success = true;
                            break;
                        }
                    case AuthenticationType.Status:
                        {
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.Status.ToString());
                            model.Success = true;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            else
            {
                // No response, or a non-success status, leaves the model unsuccessful, and no
                // session settings are written.
                model = new ForgotAuthnStepOneResponse() { Success = false };
            }
        }
        /// <summary>
        /// Refreshes a user's id, Kerberos name and lock and disable flags from the server. It uses
        /// Utilities.LOCAL_USERNAME rather than the session username. Every failure is logged at
        /// debug level and the same user object is returned, possibly partly updated, so callers
        /// cannot tell a refresh from a failure. The URL comes from _settings; the settings
        /// parameter is used only for logging.
        /// </summary>
        public IUser GetUserCurrentState(IUser user, ISettings settings)
        {
            var log = new Factory(settings).NewLogInstance();
            try
            {
                if (Utilities.IS_LOCALACCOUNT)
                {
                    // For local accounts the shared username is first replaced by its stored login
                    // name from the database. Later readers of LOCAL_USERNAME see the replaced
                    // value.
                    Utilities.LOCAL_USERNAME = RapidIdentityAPI.Database.Database.FindLoginUsernameForLocal(Utilities.LOCAL_USERNAME, true);
                }
                log.Debug($"Rest: GetUserCurrentState start ");
                HttpClient client = APISecurity.GetServerFromURI(_settings, "/api/rest/authn/v1/username", out Uri url);
                using (client)
                {
                    IAServerUser.UsernamePost username = new IAServerUser.UsernamePost() { username = Utilities.LOCAL_USERNAME };
                    StringContent content = new StringContent(JsonConvert.SerializeObject(username), Encoding.UTF8, "application/json");
                    HttpResponseMessage resp = client.PostAsync(url, content).Result;
                    if (resp.IsSuccessStatusCode)
                    {
                        log.Debug("Rest: GetUserCurrentState: Get success response.");
                        IAServerUser.RIUser riUser = JsonConvert.DeserializeObject<IAServerUser.RIUser>(resp.Content.ReadAsStringAsync().Result);
                        // UserID and KerberosName are written before the empty-id check. When that
                        // check throws, the catch below still returns the user with those values
                        // set.
                        user.UserID = riUser.user.id;
                        if (!Utilities.IS_LOCALACCOUNT)
                        {
                            user.KerberosName = riUser.adUsername + '@' + Utilities.DEFAULT_DOMAIN;
                        }
                        else
                        {
                            user.KerberosName = riUser.user.distinguisher;
                        }
                        if (string.IsNullOrEmpty(user.UserID))
                        {
                            log.Debug("Rest: GetUserCurrentState: Invalid userID " + user.UserID);
                            throw new Exception("Invalid user");
                        }
                        user.IsLocked = riUser.status.locked;
                        user.IsDisabled = riUser.status.disabled;
                        return user;
                    }
                    else
                        log.Debug("Rest: GetUserCurrentState:Failed API response  : " + resp.Content.ReadAsStringAsync().Result);

                    // A non-success reply is logged with its body, and the user is returned
                    // unchanged.
                    return user;
                }
            }
            catch (Exception e)
            {
                log.Debug("Rest: GetUserCurrentState:Exception  : " + e.Message + ' ');
                return user;
            }
        }
        /// <summary>
        /// Refreshes lock and disable state using the session username. It returns true when the
        /// server replied successfully and the flags were copied, and false for any non-success
        /// status. There is no catch, so network failures and the "Invalid user" exception reach
        /// the caller, and it needs _settings set by Initialize.
        /// </summary>
        public bool GetUserLockState(IUser user)
        {
            HttpClient client = APISecurity.GetServerFromURI(_settings, "/api/rest/authn/v1/username", out Uri url);

            using (client)
            {

                IAServerUser.UsernamePost username = new IAServerUser.UsernamePost()
                {
                    username = user.SessionAccount.GetSettingAsString("useridentity", "username")
                };

                StringContent content = new StringContent(JsonConvert.SerializeObject(username), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = client.PostAsync(url, content).Result;
                if (resp.IsSuccessStatusCode)
                {
                    IAServerUser.RIUser riUser = JsonConvert.DeserializeObject<IAServerUser.RIUser>(resp.Content.ReadAsStringAsync().Result);
                    user.UserID = riUser.user.id;
                    if (string.IsNullOrEmpty(user.UserID)) throw new Exception("Invalid user");
                    user.IsLocked = riUser.status.locked;
                    user.IsDisabled = riUser.status.disabled;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

    }
}
