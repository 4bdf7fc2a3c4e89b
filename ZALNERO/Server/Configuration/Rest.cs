/*
 * Decides whether a user may act as an administrator and returns the answer as a bool. With no
 * server connection it only checks the password against Windows through LogonUser. With a
 * connection it looks the user up on the server, requires one of two admin roles and verifies the
 * password through the password API. It then makes sure a local Windows account exists with that
 * password. Both paths take the user name from the session's "useridentity" settings and cut an
 * email-shaped name down to the part before the @. Exceptions on the online path are caught and
 * logged rather than thrown.
 */
using Newtonsoft.Json;
using ZALNERO.Interfaces;
using ZALNERO.Auth.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Net.Http;
using System.Text;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Server.JSON;
using System.Text.RegularExpressions;
using ZALNERO.CredentialProvider;

namespace ZALNERO.Server.Configuration
{
    public class Rest : IAdminConfigurationAPI
    {
        /// <summary>
        /// Shared by all instances and filled on the first online call. The Contains checks keep
        /// repeated calls from adding duplicates.
        /// </summary>
        private static readonly List<string> ValidRoles = new List<string>();
        /// <summary>
        /// Win32 values for LogonUser: a network logon type with the default provider, which checks
        /// the password without starting an interactive session.
        /// </summary>
        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        private bool IsValidEmail(string email)
        {
            Regex regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            return regex.IsMatch(email);
        }
        public bool VerifyAdmin(IUser user, ISettings settings, String password)
        {
            bool pass = false;
            IFactory factory = new RapidIdentityAPI.Factory(settings);
            ILog log = factory.NewLogInstance();
            IRapidIdentityAPI api = factory.NewServerInstance();
            log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: Started");

            // Offline branch: nothing is sent to the server, so the result depends only on the
            // Windows account database.
            if (!Utilities.ISConnection)
            {
                log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: No connection");
                IntPtr credPasspointer = IntPtr.Zero;
                String username = user.SessionAccount.GetSettingAsString("useridentity", "username");
                if (IsValidEmail(username))
                {
                    username = username.Split('@')[0];
                }
                String Domain = string.Empty;
                if (Utilities.IS_LOCALACCOUNT)
                {
                    Domain = PInvoke.GetComputerName();
                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin:Local Domain :" + Domain);
                }
                else
                {
                    Domain = Utilities.DEFAULT_DOMAIN;
                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin:Local Domain :" + Domain);
                }
                Domain = ".";
                // On success LogonUser hands back a token handle, which is closed at once because
                // only the yes/no answer is used.
                bool IsCredValid = PInvoke.LogonUser(username, Domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out credPasspointer);
                if (IsCredValid)
                {
                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: Is creds valid : true block");
                    if (credPasspointer != IntPtr.Zero)
                    {
                        PInvoke.CloseHandle(credPasspointer);
                    }
                }
                pass = IsCredValid;
                log.Debug(string.Format($"ZALNERO.Server.Configuration: VerifyAdmin: Is Cred valid result :{ pass }"));
            }
            else
            {
                try
                {
                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: with connection start");
                    // The role ids are added here rather than in the field initializer. Holding
                    // either one is enough to pass the role check below.
                    if (!ValidRoles.Contains("net.evvebex.admin"))
                        ValidRoles.Add("net.evvebex.admin");
                    if (!ValidRoles.Contains("net.evvebex.tenantAdmin"))
                        ValidRoles.Add("net.evvebex.tenantAdmin");
                    Uri url;
                    using (HttpClient client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/username", out url))
                    {
                        var usernamePost = new IAServerUser.UsernamePost
                        {
                            username = user.SessionAccount.GetSettingAsString("useridentity", "username")
                        };
                        var content = new StringContent(JsonConvert.SerializeObject(usernamePost), Encoding.UTF8, "application/json");
                        // .Result blocks until the post returns. A transport failure throws into
                        // the catch at the end, and the method then returns false.
                        HttpResponseMessage result = client.PostAsync(url, content).Result;
                        if (result.IsSuccessStatusCode)
                        {
                            IAServerUser.RIUser requestUser = JsonConvert.DeserializeObject<IAServerUser.RIUser>(result.Content.ReadAsStringAsync().Result);
                            List<string> roles = requestUser.roleIds;
                            user.UserID = requestUser.user.id;
                            // A missing id is turned into an exception so the outer catch logs it
                            // and false is returned.
                            if (string.IsNullOrEmpty(user.UserID))
                            {
                                log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: Invalid Userid");
                                throw new Exception("Invalid user");
                            }

                            // An empty role list fails here. A null roleIds list throws at Count
                            // and is caught below.
                            if (roles.Count > 0)
                            {
                                if (roles.Intersect(ValidRoles).Count() > 0)
                                {
                                    // The API is initialized with settings before the password API
                                    // is taken from it.
                                    api.Initialize(settings);
                                    pass = (api.GetPasswordAPI() as ZALNERO.Auth.Password.IPasswordAPI).VerifyUser(user, password, settings);
                                    if (pass)
                                    {

                                        // The local account name is derived the same way as on the
                                        // offline path, so both paths refer to the same Windows
                                        // account.
                                        String localusername = user.SessionAccount.GetSettingAsString("useridentity", "username");
                                        if (IsValidEmail(localusername))
                                        {
                                            localusername = localusername.Split('@')[0];
                                        }
                                        log.Debug("ZALNERO.Server.Configuration: username " + localusername+ ", Password create user call");
                                        ICrypto crypto = factory.NewDefaultCrypto();
                                        var localAccountHelper = (factory as IFactory2).NewLocalAccountHelper("windows");

                                        // A newly created account has its old per-user files
                                        // removed. An existing account is reused as it is.
                                        if (localAccountHelper.CreateAccount(localusername, password) == AcctState.Created)
                                        {
                                            log.Debug("ZALNERO.Server.Configuration: user account " + localusername + " created"); 
                                            Helper.Windows.LocalPasswordManager.CleanUpOldUserFiles(localusername);
                                            
                                        }
                                        else
                                        {
                                            log.Debug("ZALNERO.Server.Configuration: using existing account " + localusername);
                                        }

                                        string oldPassword = "";
                                        // The bytes from the previous cache are passed through
                                        // crypto.UnProtect and decoded with the system default
                                        // encoding. The decrypted buffer is wiped right after.
                                        byte[] OldPasswordBytes = Helper.Windows.LocalPasswordManager.GetOldPasswordBytes(localusername);
                                        if ((OldPasswordBytes != null) && (OldPasswordBytes.Length > 0))
                                        {
                                            byte[] tmpPwd;
                                            crypto.UnProtect(OldPasswordBytes, out tmpPwd);
                                            if ((tmpPwd != null) && (tmpPwd.Length > 0))
                                            {
                                                oldPassword = System.Text.Encoding.Default.GetString(tmpPwd);
                                            }
                                            ZALNERO.RapidIdentityAPI.APISecurity.WipeArray(ref tmpPwd);

                                            // The Windows password is changed only when it differs
                                            // from the cached one. If the unprotected buffer was
                                            // empty, "" is passed as the old password.
                                            if (!password.Equals(oldPassword))
                                            {
                                                log.Debug("ZALNERO.Server.Configuration: password change " + localusername);
                                                localAccountHelper.Changepassword(localusername, oldPassword, password);
                                            }
                                        }
                                        // The new password is cached on every successful online
                                        // check, so the next call compares against it.
                                        Helper.Windows.LocalPasswordManager.CacheLocalPassword(localusername, password, crypto);

                                    }
                                    else
                                    {
                                        log.Debug("ZALNERO.Server.Configuration: VerifyAdmin failed password not verified");
                                        pass = false;
                                    }
                                }
                                else
                                {
                                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: User do not have Admin Roles.");
                                    pass = false;
                                }
                            }
                            else
                            {
                                log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: User do not have any Roles.");
                                pass = false;
                            }
                        }
                        else
                        {
                            log.Debug("ZALNERO.Server.Configuration: VerifyAdmin");
                            pass = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message goes to the debug log and the full exception, with its stack,
                    // goes to the trace log.
                    log.Debug("ZALNERO.Server.Configuration: VerifyAdmin: " + ex.Message);
                    log.Trace(ex.ToString());
                }

            }
            return pass;
        }
    }
}
