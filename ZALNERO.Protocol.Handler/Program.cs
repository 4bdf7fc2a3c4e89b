/*
 * Handles a launch through a custom URL scheme and signs the user into a web portal. When the URL
 * is exactly the rilogin address, it gets a password: first from an encrypted one-shot file cache,
 * otherwise from Windows Credential Manager. GetToken then trades the user name and password for a
 * login token through three REST calls, and the portal's token login page is opened in the default
 * browser. GetCacheCred writes a decrypted cached password into Credential Manager under a target
 * built from the Windows user name, and HandleProtocolUrl then loads that same target, so both
 * places must build the target string the same way. The nested classes are the JSON bodies that
 * are posted and received.
 */
using CredentialManagement;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALNERO.Protocol.Handler
{
    class Program
    {
        /// <summary>
        /// Mirrors the native enum that GetComputerNameEx takes, so the member order must stay as
        /// it is: the values are the implicit 0, 1, 2 and so on, and they must match the native
        /// numbering. Only ComputerNameNetBIOS is used here.
        /// </summary>
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified,
            ComputerNameMax
        }
        /// <summary>
        /// lpnSize is in and out: it goes in as the buffer capacity in characters, and on success
        /// it comes back as the number of characters copied. With SetLastError set, the native
        /// error code is kept for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref uint lpnSize);
        /// <summary>
        /// Returns true, with the plaintext in Password, only when the cache file was read and
        /// decrypted. On every other path Password stays empty. After a successful decryption it
        /// also saves the password to Credential Manager, and a failure there does not change the
        /// return value.
        /// </summary>
        private static bool GetCacheCred(out string Password, ILog log, IFactory factory)
        {
            bool cacheFound = false;
            string encrypted = "";
            string decrypted = "";
            Password = string.Empty;
            try
            {
                // CommonDocuments is a machine-wide folder, so the cache sits in a location shared
                // by all users rather than in a per-user profile.
                string SecretDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                log.Information("IA.Protocol.Handler: GetCacheCred WriteCred ApplicationData :" + SecretDir);
                string procometrixdir = Path.Combine(SecretDir, "creds");
                string file_path = Path.Combine(procometrixdir, "creds.txt");
                // With no cache directory it returns false at once, without deleting anything or
                // touching Credential Manager.
                if (!Directory.Exists(procometrixdir))
                {
                    cacheFound = false;
                    log.Information("IA.Protocol.Handler:GetCacheCred Directory not exists :" + procometrixdir);
                    return cacheFound;
                }
                // The result turns true only once the cached secret has decrypted, so a missing,
                // unreadable or undecryptable file leaves the stored credential as it is.
                encrypted = File.ReadAllText(file_path);
                log.Information("IA.Protocol.Handler:GetCacheCred Directory read :...");
                try
                {
                    byte[] outputBytes;

                    var crypto = factory.NewDefaultCrypto();
                    // The file text is turned into bytes with Encoding.Default, and the decrypted
                    // bytes are turned back with the same encoding. The round trip depends on the
                    // cache having been written with that same encoding.
                    crypto.UnProtect(Encoding.Default.GetBytes(encrypted), out outputBytes);
                    decrypted = Encoding.Default.GetString(outputBytes);
                    APISecurity.WipeArray(ref outputBytes);

                    log.Information("IA.Protocol.Handler:GetCacheCred Cred dycrypt successfully clearCRED :...");
                    Password = decrypted;
                    cacheFound = true;
                }
                catch (Exception e)
                {
                    log.Information("IA.Protocol.Handler:GetCacheCred Exception while decrypt Creds:" + e.Message);
                }
                // The delete runs whether decryption succeeded or failed, which makes the cache
                // one-shot: the next launch finds no directory and returns false. The recursive
                // flag removes creds.txt along with the directory.
                Directory.Delete(procometrixdir, true);
                log.Information("IA.Protocol.Handler:GetCacheCred Directory Deleted");
            }
            catch (Exception ex)
            {
                log.Information("IA.Protocol.Handler:GetCacheCred Exception while retrive creds from directory: " + ex.Message);
            }
            if (cacheFound == true)
            {
                try
                {
                    log.Information("IA.Protocol.Handler:GetCacheCred: Start set CREDS into Credentional manager.");
                    // Each character that is invalid in a file name is replaced with '-': a user
                    // name "a:b" becomes "a-b", and the target becomes "a-b cred".
                    // HandleProtocolUrl builds its credentialTarget the same way, so a change here
                    // must be made there too.
                    string username = System.IO.Path.GetInvalidFileNameChars()
                 .Aggregate(Environment.UserName, (current, c) => current.Replace(c, '-')); ;
                    string target_user = username + " cred";

                    log.Information("IA.Protocol.Handler:GetCacheCred: Creds going to store " + "Username: " + username + " Password: ****");
                    
                    using (var cred = new Credential())
                    {
                        cred.Target = target_user;
                        cred.Username = username;
                        cred.Password = Password;
                        cred.Type = CredentialType.Generic;
                        // LocalComputer persistence keeps the entry across logon sessions for this
                        // user on this machine. That is why a later launch with no cache file can
                        // still load the password.
                        cred.PersistanceType = PersistanceType.LocalComputer;
                        cred.Save();
                    }
                }
                catch (Exception)
                {
                    log.Information("IA.Portal.Launcher:GetCacheCred Failed to store creds into credentional manager.");
                }
            }

            return cacheFound;
        }
        /// <summary>
        /// Only args[0] is used; for a protocol launch this is the full URL. With no arguments an
        /// error is logged and the process ends.
        /// </summary>
        static void Main(string[] args)
        {
            IFactory fact = new Factory("Server.configuration");
            ILog log = fact.NewLogInstance();
            log.Information("Start Protocol Handler");



            if (args.Length != 0)
            {
                string sURL = args[0];
                log.Information("IA.Protocol.Handler: Protocol URL: " + args[0]);

                HandleProtocolUrl(sURL, log);
            }
            else
            {
                log.Error($"IA.Protocol.Handler: Failed to decrypt URL.");
            }
        }

        /// <summary>
        /// Takes part in login only when the parsed URL equals the rilogin address exactly. Any
        /// other URL, including one with extra path or a query, is logged as unhandled. Every
        /// exception, such as a UriFormatException from a malformed argument, is logged here and
        /// swallowed.
        /// </summary>
        internal static void HandleProtocolUrl(string url, ILog log)
        {
            IFactory fact = new Factory("Server.configuration");
            log.Information("IA.Protocol.Handler: In HandleProtocolUrl Method");
            try
            {
                Uri path = new Uri(url);
                log.Information(string.Format("IA.Protocol.Handler:In HandleProtocolUrl path: {0}", path));
                log.Information("in HandleProtocolUrl PathAndQuery: " + path.PathAndQuery);

                if (path.ToString() == "ia.protocol.handler://rilogin/")
                {
                    String username = string.Empty;
                    bool foundCachedPassword = false;

                    log.Information("IA.Protocol.Handler: Start credentials found.");
                    string password;
                    // The cache is checked before the Load below, so a freshly decrypted password
                    // has already been saved under the same target. In that case the load returns
                    // the new entry.
                    foundCachedPassword = GetCacheCred(out password, log, fact);

                    string windowsUserName = System.IO.Path.GetInvalidFileNameChars()
               .Aggregate(Environment.UserName, (current, c) => current.Replace(c, '-'));
                    string credentialTarget = windowsUserName + " cred";

                    log.Information("IA.Protocol.Handler: Start credentials found. target " + credentialTarget);

                    using (var cred = new Credential())
                    {
                        cred.Target = credentialTarget;

                        // The user name always comes from Credential Manager and stays empty if
                        // nothing is stored. The stored password is used only when the cache gave
                        // none, and if both are missing the password stays empty.
                        if (cred.Load())
                        {
                            log.Information("IA.Protocol.Handler: Get " + cred.Username + " creds ");
                            username = cred.Username;
                            if (!foundCachedPassword)
                            {
                                password = cred.Password;
                            }
                        }
                        else
                        {
                            log.Information("IA.Protocol.Handler: No credentials found.");
                        }
                    }
                    // GetToken returns an empty token and may leave portalURL empty when a step
                    // fails. The relay URL has the form S/tokenLogin?token=T, for server URL S and
                    // token T.
                    var token = GetToken(log, username, password, out String portalURL);
                    var relayState = portalURL + "/tokenLogin?token=" + token;
                    if (!string.IsNullOrEmpty(relayState))
                    {
                        OpenBrowser(relayState);
                    }
                }
                else
                {
                    log.Error("IA.Protocol.Handler:Unhandled protocol URL: " + url);
                }
            }
            catch (Exception ex)
            {
                log.Error("IA.Protocol.Handler:Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads InstallLocation from the 64-bit view of HKEY_LOCAL_MACHINE, so a 32-bit process
        /// still sees the 64-bit key. It returns null when the key or the value is missing, when
        /// the value is not a string, or on any registry error.
        /// </summary>
        private static string GetInstallFolder(ILog log)
        {
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {

                    using (RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\TeltaTra\InstalledProducts\RapidIdentity Client for Windows"))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("InstallLocation", null, RegistryValueOptions.None);

                            if (value != null && value is string)
                            {
                                return value.ToString();
                            }
                            else
                            {
                                log.Information("IA.Protocol.Handler:InstallLocation value is either not found or is not a string in the Registry.");
                            }
                        }
                        else
                        {
                            log.Information("IA.Protocol.Handler:RapidIdentity Client for Windows key is not found in the Registry.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("IA.Protocol.Handler:Error retrieving installfolder value: " + ex.Message);
            }
            return null;

        }
        /// <summary>
        /// Runs three POSTs in turn, each in its own try block and each carrying the API key as a
        /// bearer token. The username call yields the user and a first claim, and the password call
        /// adds a second claim. The exchange call sends the user id and every collected claim and
        /// returns the token. portalUrl is set as soon as the config file exists, even if later
        /// calls fail.
        /// </summary>
        public static string GetToken(ILog log, String username, string password, out String portalUrl)
        {
            // This configuration is used only for the default domain; the API key and server URL
            // come from the file in the install folder.
            IFactory fact = new Factory("Server.configuration");
            ISettings clientConfig = fact.CurrentConfiguration();
            string token = string.Empty;
            portalUrl = string.Empty;
            log.Information("IA.Protocol.Handler: Start Get Token");
            String InstallFolder = GetInstallFolder(log);
            log.Information("IA.Protocol.Handler: InstallFolder : " + InstallFolder);
            string ConfigFile = string.Empty;
            // The path is plain concatenation, so the registry value must end with a separator:
            // "C:\App\" gives "C:\App\Server.configuration". A null folder yields just
            // "Server.configuration", which is resolved against the current directory.
            ConfigFile = InstallFolder + "Server.configuration";
            log.Information("IA.Protocol.Handler: ConfigFile : " + ConfigFile);
            ConfigurationHelper configurationHelper = new ConfigurationHelper();
            if (File.Exists(ConfigFile))
            {
                Dictionary<string, string> apiDictionary = configurationHelper.GetConfigSettings(ConfigFile);
                // A missing key leaves apiKey or serverURL null, and the requests below are built
                // with those values anyway.
                apiDictionary.TryGetValue("APIKey", out string apiKey);
                apiDictionary.TryGetValue("ServerURL", out string serverURL);
                portalUrl = serverURL;
                RIUser riuser = null;
                List<string> claims = new List<string>();
                try
                {
                    string defaultDomain = GetDefaultDomain(clientConfig).Trim();
                    if(string.IsNullOrEmpty(defaultDomain))
                    {
                        // Meaning local login specified
                        defaultDomain = ".";
                    }
                    // A login counts as local when the domain is "." or equals the NetBIOS
                    // computer name. The string == comparison is ordinal and case-sensitive, so
                    // "PC01" against "pc01" is not local.
                    bool isLocal = defaultDomain == "." ||  defaultDomain == GetComputerName() ;
                    string normUsername = username;
                    if (isLocal)
                    {
                        log.Information("IA.Protocol.Handler: Normalizing username for local scenario");
                        // A blank lookup result keeps the name as given; only a non-blank one
                        // replaces it.
                        string localUserName = ZALNERO.RapidIdentityAPI.Database.Database.FindLoginUsernameForLocal(username, false);
                        if (!string.IsNullOrWhiteSpace(localUserName))
                        {
                            normUsername = localUserName;
                        }
                    }
                    log.Information("IA.Protocol.Handler: Normalized username:" + normUsername);
                    using (HttpClient client = new HttpClient())
                    {
                        string url = serverURL + "/api/rest/authn/v1/username?claim=true";
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        var content = new StringContent(JsonConvert.SerializeObject(new UsernamePost { username = normUsername}), Encoding.UTF8, "application/json");
                        // .Result blocks until the response arrives. Failures surface as an
                        // AggregateException, and its Message is what the catch below logs.
                        HttpResponseMessage response = client.PostAsync(url, content).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            riuser = JsonConvert.DeserializeObject<RIUser>(response.Content.ReadAsStringAsync().Result);
                            // The username claim goes in first. A non-success status skips this
                            // block, leaving riuser null and claims empty.
                            claims.Add(riuser.claim);
                            log.Information("IA.Protocol.Handler: Get username api response");
                            log.Information(string.Format("IA.Protocol.Handler: user found - {0}", riuser.user != null));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Information("IA.Protocol.Handler: Get username api response catch block, " + ex.Message);
                }
                finally
                {
                    log.Information("IA.Protocol.Handler: Get username api response finally block");
                }
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        log.Information("IA.Protocol.Handler: start password api ");
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        string url = serverURL + "/api/rest/authn/v1/password" + "?claim=true";
                        // The target is the user id returned by the username call, so this step
                        // depends on that call having succeeded.
                        var content = new StringContent(JsonConvert.SerializeObject(new PasswordPost { target = riuser.user.id, password = password }), Encoding.UTF8, "application/json");
                        HttpResponseMessage response = null;
                        try
                        {
                            // Transport failures are caught here and logged, including the full
                            // exception at trace level.
                            response = client.PostAsync(url, content).Result;
                        }
                        catch (Exception ex)
                        {
                            log.Trace(ex.ToString());
                            log.Information("IA.Protocol.Handler: exception in password api " + ex.Message);
                        }
                        if (response.IsSuccessStatusCode)
                        {
                            log.Information("IA.Protocol.Handler: success in password api ");
                            PasswordResult result = JsonConvert.DeserializeObject<PasswordResult>(response.Content.ReadAsStringAsync().Result);
                            log.Information("IA.Protocol.Handler: Verify password api response");
                            // The password claim is appended after the username claim, so the
                            // exchange receives them in that order.
                            claims.Add(result.claim);
                        }
                        else
                        {
                            log.Information(string.Format("IA.Protocol.Handler: fail response of password api request data {0}", response));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Information("IA.Protocol.Handler: Get password api response catch block, " + ex.Message);
                }
                finally
                {
                    log.Information("IA.Protocol.Handler: Get password api response finally block");
                }

                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        string url = serverURL + "/api/rest/authn/v1/exchange/token";

                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // The claims array carries however many claims the two earlier calls
                        // produced, from none to two.
                        var content = new StringContent(JsonConvert.SerializeObject(new ClaimExchange { target = riuser.user.id, claims = claims.ToArray() }), Encoding.UTF8, "application/json");
                        
                        HttpResponseMessage response = client.PostAsync(url, content).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            RestExchangeAccount exchangeAccount = JsonConvert.DeserializeObject<RestExchangeAccount>(response.Content.ReadAsStringAsync().Result);
                            token = exchangeAccount.token;
                        }
                        else
                        {
                            // A non-success status is turned into an exception so that the catch
                            // below logs it, and the token stays empty.
                            throw new Exception("IA.Protocol.Handler: Failed exchange token api.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Information("IA.Protocol.Handler: Get token api response catch block, " + ex.Message);
                }
                finally
                {
                    log.Information("IA.Protocol.Handler: Get token api response finally block");
                }
            }
            else
            {

                log.Information("IA.Protocol.Handler: Config file not exist");
            }
            // This is an empty string when the config file is missing or the exchange did not
            // succeed.
            return token;
        }
        #region open browser
        /// <summary>
        /// On Windows, UseShellExecute hands the URL to the registered default handler; without it,
        /// .NET Core would try to run the URL as an executable. Linux uses xdg-open and macOS uses
        /// open.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            // Open link in default browser
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var processStartInfo = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(processStartInfo);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
            else
            {
                Process.Start(url);
            }
        }
        #endregion

        /// <summary>
        /// Response of the exchange call; only token is read. The property names are lower case so
        /// they match the JSON field names under Newtonsoft's default mapping.
        /// </summary>
        private class RestExchangeAccount
        {
            public RestUser user { get; set; }
            public string password { get; set; }
            public string token { get; set; }
        }
        /// <summary>
        /// Body of the exchange call: the user id plus the collected claims.
        /// </summary>
        private class ClaimExchange
        {
            public string target { get; set; }
            public string[] claims { get; set; }
        }
        /// <summary>
        /// Response of the password call; only claim is read.
        /// </summary>
        private class PasswordResult
        {
            public bool success { get; set; }
            public string claim { get; set; }
        }

        /// <summary>
        /// Body of the password call: the user id as target and the plaintext password.
        /// </summary>
        private class PasswordPost
        {
            public string target { get; set; }
            public string password { get; set; }
        }
        /// <summary>
        /// Body of the username call, holding the normalized user name.
        /// </summary>
        private class UsernamePost
        {
            public string username { get; set; }
        }
        /// <summary>
        /// Response of the username call. user may be null when no account matched, which is what
        /// the log line in GetToken reports. The JSON field authenticationPolicies is mapped to
        /// authPoliciesList.
        /// </summary>
        private class RIUser
        {
            public RestUser user { get; set; }
            public string claim { get; set; }
            [JsonProperty("authenticationPolicies")]
            public List<RestAuthPolicies> authPoliciesList { get; set; }
        }
        /// <summary>
        /// Public, unlike its siblings. The nullable members stay null when the JSON omits them.
        /// </summary>
        public class RestAuthMethod
        {
            public string type { get; set; }
            public bool enabled { get; set; }
            public bool? exposeAttributes { get; set; }
            public bool? allowChallengeDeferral { get; set; }
            public bool? expirationWarningEnabled { get; set; }
            public int? numToChallenge { get; set; }
            public int? numToChoose { get; set; }
            public bool? useDefaultImagePool { get; set; }
            public List<string> imageIds { get; set; }
            public bool? nativePingMe { get; set; }
            public int? expirationWarningDays { get; set; }
            public int? currentPasswordAgeDays { get; set; }
            public int? passwordMaximumAgeDays { get; set; }
            public bool? mustChange { get; set; }
            public string userAgreementId { get; set; }
            public bool showUserAgreementEveryTime { get; set; }
        }
        /// <summary>
        /// The JSON field methods is mapped to methodsList. Nothing in this class reads the
        /// policies after deserializing them.
        /// </summary>
        private class RestAuthPolicies
        {
            public string id { get; set; }
            public int version { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public bool enabled { get; set; }
            [JsonProperty("methods")]
            public List<RestAuthMethod> methodsList { get; set; }
            public bool insecureQRIdEnabled { get; set; }
            public bool alwaysFail { get; set; }
        }
        /// <summary>
        /// Only id is read, as the target of the password and exchange calls.
        /// </summary>
        private class RestUser
        {
            public string id { get; set; }
            public string dn { get; set; }
            public string username { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string email { get; set; }
            public string distinguisher { get; set; }
            public List<string> mobileNumbers { get; set; }
        }
        /// <summary>
        /// Gets the computer name
        /// </summary>
        /// <returns>The computer name</returns>
        public static string GetComputerName()
        {
            // size must equal the builder's capacity, because the API writes at most that many
            // characters. A NetBIOS name is at most 15 characters, so 260 leaves ample room.
            StringBuilder buffer = new StringBuilder(260);
            uint size = 260;
            GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameNetBIOS, buffer, ref size);
            return buffer.ToString();
        }

        private static string GetDefaultDomain(ISettings clientConfig)
        {
            // The key is passed in lower case, as "defaultdomain", under the "Workstation"
            // section. GetToken trims the result and treats an empty string as a local login.
            return clientConfig.GetSettingAsString("Workstation", "DefaultDomain".ToLower());
        }
    }
}
