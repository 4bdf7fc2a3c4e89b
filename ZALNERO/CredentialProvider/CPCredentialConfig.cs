/*
 * A COM-visible credential tile for the Windows logon UI that shows a picture, two text labels and
 * a submit button, and on submit prompts for a user through an external client API. The logon UI
 * calls Advise to hand in its event sink, from which the owner window handle is taken; the handle
 * is passed to the client API later through GetCurrentState, since this object is the callback it
 * is given. The field getters look up entries in CredentialProviderFieldDescriptorList by id and
 * allowed type, and unknown ids mostly give E_NOTIMPL. GetSerialization builds a factory from a
 * configuration file, records domain and network reachability in shared Utilities flags, then
 * prompts for a user. Static helpers store, read and delete per-user files under the common
 * application data folder.
 */
using CredentialProvider.Interop;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// No generated class interface is exposed, so the logon UI reaches this object only through
    /// the credential interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("418CC8E4-B000-4410-8266-927C91CB3626")]
    public sealed class CPCredentialConfig : IWindowsCPCredential, ICredentialProviderCredential, ZALNERO.Interfaces.ICallback
    {
        #region Variables passed in from the CredentialProvider

        /// <summary>
        /// Stays 0 until Advise reads the owner window handle; GetCurrentState hands this value to
        /// the client API.
        /// </summary>
        private int _handle;/// our window handle

        #endregion


        /// field id for the submit button
        private const int FIELD_ID_SUBMIT_BUTTON = 3;

        /// field id for the username field
        private const int FIELD_ID_USERNAME = 4;

        /// <summary>
        /// UserName chosen by the End user
        /// </summary>
        private string UserName { get; set; }

        /// <summary>
        /// the host credential provider
        /// </summary>
        private readonly ConfigCredentialProvider ourCPInstance;

        /// <summary>
        /// the usage scenario for the credential provider
        /// </summary>
        private readonly _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        /// <summary>
        /// Event sink held from Advise until UnAdvise, which releases the extra COM reference
        /// Advise adds.
        /// </summary>
        private ICredentialProviderCredentialEvents credentialProviderCredentialEvents;
        /// <summary>
        /// Together with _Selected, decides in GetBitmapValue whether the tile shows tileImage or
        /// cpImage.
        /// </summary>
        private bool _Advised;
        private bool _Selected;

        /// <summary>
        /// The list as initialised holds ids 0 to 3; FIELD_ID_USERNAME (4) has no entry, so getters
        /// that search this list treat it as unknown, while GetFieldState and SetStringValue handle
        /// it by id alone.
        /// </summary>
        public List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> CredentialProviderFieldDescriptorList = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>()
        {
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, //Type of the field being described.
                dwFieldID = 0, //Identification number for this field within a credential. Unique among fields in a specific credential.
                guidFieldType = new Guid("2d837775-f6cd-464e-a745-482fd0b47493"),
                pszLabel = string.Empty //Label of the field when displayed to the user. This string is localized.
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                dwFieldID = 1,
                guidFieldType = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48"),
                pszLabel = "Settings"
            },
             new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
             {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                dwFieldID = 2,
                pszLabel = "Click submit to begin Configurations"
            },
             new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
             {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                dwFieldID = FIELD_ID_SUBMIT_BUTTON,
                pszLabel = "Submit"
            }
        };


        /// <summary>
        /// The scenario is kept only so GetFieldState can choose how the username field is shown.
        /// </summary>
        public CPCredentialConfig(ConfigCredentialProvider hostProvider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario)
        {
            this.ourCPInstance = hostProvider;
            this.usageScenario = scenario;
        }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Log.LogMethodCall();

            // The sink is kept and given an extra COM reference so it stays valid until UnAdvise
            // releases it.
            if (pcpce != null)
            {
                Log.Debug("saving pcpce in cerdential tile");

                this.credentialProviderCredentialEvents = pcpce;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
                this._Advised = true;
            }

            // OnCreatingWindow returns the handle through a pointer, so a pointer-sized unmanaged
            // buffer is allocated for it.
            IntPtr hwndOwner = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            try
            {
                Log.Debug("Zero out intptr hwndowner");
                // Clearing the buffer first means a call that writes nothing leaves 0 to be read
                // back.
                Marshal.WriteInt32(hwndOwner, 0);

                Log.Debug("retrieve handle from Logon UI via OnCreatingWindow");
                pcpce.OnCreatingWindow(hwndOwner);

                Log.Debug("load handle from IntPtr");
                // Only 32 bits are read back into _handle, the value later passed on by
                // GetCurrentState.
                _handle = Marshal.ReadInt32(hwndOwner);

                Log.Debug(string.Format("handle: {0}  |  hwndOwner: {1}", this._handle, hwndOwner));
            }
            finally
            {
                // The buffer is freed even when OnCreatingWindow throws; _handle already holds its
                // own copy.
                Marshal.FreeHGlobal(hwndOwner);
            }

            return Constants.S_OK;
        }

        /// <summary>
        /// Clearing _Advised sends GetBitmapValue back to cpImage on its next call.
        /// </summary>
        public int UnAdvise()
        {
            Log.LogMethodCall();

            if (this.credentialProviderCredentialEvents != null)
            {
                Log.Debug("Releasing credential Provider Credential Events object");
                Marshal.Release(Marshal.GetIUnknownForObject(this.credentialProviderCredentialEvents));
                this.credentialProviderCredentialEvents = null;
            }

            this._Advised = false;

            return Constants.S_OK;
        }

        /// <summary>
        /// The shared Utilities flag is set before anything else; pbAutoLogon of 0 tells the logon
        /// UI to wait for the submit button rather than serialize at once.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            Utilities.IS_SETTING_CP = true;
            Log.LogMethodCall();

            this._Selected = true;
            pbAutoLogon = 0;
            return Constants.S_OK;
        }


        private void TimerOnDemandLogon_TimerEnded()
        {
        }

        /// <summary>
        /// Clearing _Selected makes the next bitmap request return cpImage.
        /// </summary>
        public int SetDeselected()
        {
            Log.LogMethodCall();

            this._Selected = false;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Chooses the display state by id alone. Example: field 4 during workstation unlock is
        /// shown read-only in both views, otherwise hidden; field 3 gets focus; any other id is
        /// shown with no interactive state.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            Log.LogMethodCall();

            switch (dwFieldID)
            {
                case FIELD_ID_USERNAME:
                    {
                        if (this.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                        {
                            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_READONLY;
                            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                        }
                        else
                        {
                            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        }

                        break;
                    }

                case FIELD_ID_SUBMIT_BUTTON:
                    {
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;

                        break;
                    }

                default:
                    {
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                        break;
                    }
            }

            return Constants.S_OK;
        }

        /// <summary>
        /// Returns the label of the matching text-type descriptor. Example: id 1 gives "Settings";
        /// id 3 is a submit button, not a text type, so it gives an empty string and E_NOTIMPL.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            Log.LogMethodCall();
            Log.Debug(string.Format("dwFieldID = {0}", dwFieldID));

            // The predicate matches only when both the id and one of the listed field types agree.
            Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> searchFunc = FieldSearchFunctionGenerator(dwFieldID, new[] {_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT});
            if (!CredentialProviderFieldDescriptorList.Any(searchFunc))
            {
                ppsz = string.Empty;
                Log.Debug("returning not implemented");
                return Constants.E_NOTIMPL;
            }

            Log.Debug("locating value attempt");
            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR descriptor = CredentialProviderFieldDescriptorList.First(searchFunc);

            ppsz = descriptor.pszLabel;
            Log.Debug("descriptor.pszLabel = " + ppsz);
            return Constants.S_OK;
        }

        /// <summary>
        /// Writes an HBITMAP into the caller's pointer; every path writes one and returns S_OK.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, IntPtr phbmp)
        {
            Log.LogMethodCall();
            Log.Debug(string.Format("dwFieldID = {0}", dwFieldID));

            Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> searchFunc = FieldSearchFunctionGenerator(dwFieldID, new[] {_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE});
            // An id with no tile-image descriptor still receives cpImage instead of an error.
            if (!CredentialProviderFieldDescriptorList.Any(searchFunc))
            {
                Log.Debug("Load cpImage hbitmap");
                Marshal.WriteIntPtr(phbmp, this.ourCPInstance.cpImage.GetHbitmap());
                Log.Debug("Load cpImage hbitmap complete");
                return Constants.S_OK;
            }

            // This condition reduces to not advised or not selected. Example: id 0 after Advise
            // and SetSelected falls through to tileImage; before SetSelected it gets cpImage.
            if (!this._Advised || (this._Advised && !this._Selected))
            {
                Log.Debug("Load cpImage hbitmap");
                Marshal.WriteIntPtr(phbmp, this.ourCPInstance.cpImage.GetHbitmap());

                Log.Debug("Load cpImage hbitmap complete");
                return Constants.S_OK;
            }

            Log.Debug("Load tileImage hbitmap");
            Marshal.WriteIntPtr(phbmp, this.ourCPInstance.tileImage.GetHbitmap());
            Log.Debug("Load tileImage hbitmap complete");

            return Constants.S_OK;
        }

        /// <summary>
        /// The list as initialised has no checkbox entry, so the first branch is taken; both
        /// branches return E_NOTIMPL.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            Log.LogMethodCall();
            Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> searchFunc = FieldSearchFunctionGenerator(dwFieldID, new []{ _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX});

            if (!CredentialProviderFieldDescriptorList.Any(searchFunc))
            {
                pbChecked = 0;
                ppszLabel = string.Empty;
                return Constants.E_NOTIMPL;
            }

            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR descriptor = CredentialProviderFieldDescriptorList.First(searchFunc);

            pbChecked = 0;
            ppszLabel = descriptor.pszLabel;

            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// The button is placed next to the field whose id is one lower. Example: submit id 3 gives
        /// 2, the "Click submit to begin Configurations" label; as uint arithmetic, a submit id of
        /// 0 would wrap to uint.MaxValue.
        /// </summary>
        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            Log.LogMethodCall();
            Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> searchFunc = FieldSearchFunctionGenerator(dwFieldID, new[]{ _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON});
            if (!CredentialProviderFieldDescriptorList.Any(searchFunc))
            {
                pdwAdjacentTo = 0;
                return Constants.E_NOTIMPL;
            }

            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR submitDescriptor = CredentialProviderFieldDescriptorList.First(searchFunc);

            pdwAdjacentTo = submitDescriptor.dwFieldID - 1;
            return Constants.S_OK;
        }

        /// <summary>
        /// Both branches report zero items and E_NOTIMPL; the list as initialised has no combo box
        /// entry.
        /// </summary>
        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            Log.LogMethodCall();
            Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> searchFunc = FieldSearchFunctionGenerator(dwFieldID, new[] {_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX});

            if (!CredentialProviderFieldDescriptorList.Any(searchFunc))
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                return Constants.E_NOTIMPL;
            }

            CredentialProviderFieldDescriptorList.First(searchFunc);

            pcItems = 0;
            pdwSelectedItem = 0;
            return Constants.E_NOTIMPL;
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            Log.LogMethodCall();
            ppszItem = string.Empty;
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Only field 4 is stored, into UserName; every other id is refused with E_NOTIMPL after
        /// the value is logged.
        /// </summary>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            Log.LogMethodCall();
            Log.Debug(String.Format("fieldID {0} value: {1}", dwFieldID, psz));

            switch (dwFieldID)
            {
                case FIELD_ID_USERNAME:
                {
                    this.UserName = psz;  
                    return Constants.S_OK;
                }
            }
            return Constants.E_NOTIMPL;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            Log.LogMethodCall();
            return Constants.E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            Log.LogMethodCall();
            return Constants.E_NOTIMPL;
        }

        public int CommandLinkClicked(uint dwFieldID)
        {
            Log.LogMethodCall();
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Builds a client from the factory, gives it the current settings and this object as
        /// callback, and asks it to authenticate. Returns the user only when a non-empty name and a
        /// non-empty password come back; otherwise returns null.
        /// </summary>
        ZALNERO.Interfaces.IUser PromptForLogon(ZALNERO.Interfaces.IFactory f)
        {
            Log.LogMethodCall();

            ZALNERO.Interfaces.ISettings settings = f.CurrentConfiguration();

            Log.Debug("creating new user object instance");
            ZALNERO.Interfaces.IUser user = f.NewUser();

            Log.Debug("creating client API instance");
            // The client is created as an authentication object and then configured through its
            // client interface.
            ZALNERO.Interfaces.IAuthentication authn = f.NewClientInstance("") as ZALNERO.Interfaces.IAuthentication;
            (authn as IRapidIdentityClient).SetConfiguration(settings);
            (authn as IRapidIdentityClient).SetCallback(this);

            bool haveUser = false;
            bool userObtained = false;
            try
            {
                Log.Debug("prompting for user...attempt");

                // Any exception thrown while authenticating is logged and handled as no user
                // obtained.
                userObtained = authn.AuthenticateAnyUser(user, "CP");

                Log.Debug("prompting for user...complete");
            }
            catch (Exception ex)
            {
              Log.Debug("failure authenticating a user: " + ex.ToString());
            }

            if (userObtained)
            {
                // Name and password are read from the "useridentity" section of the user's session
                // account settings.
                string username = user.SessionAccount.GetSettingAsString("useridentity", "username");

                Log.Debug("user name: " + username);
                byte[] password = user.SessionAccount.GetSettingAsBytes("useridentity", "password");

                // Both parts must be present: a non-empty name and at least one password byte.
                haveUser = !string.IsNullOrEmpty(username) && password.Length != 0;

                Log.Debug(string.Format("haveUser: {0}", haveUser));
            }

            if (haveUser)
            {
                return user;
            }
            return null;
        }

        /// <summary>
        /// The key is lowercased before lookup, so the setting is read as "defaultdomain" in the
        /// "Workstation" section.
        /// </summary>
        string GetDefaultDomain(ISettings clientConfig) => clientConfig.GetSettingAsString("Workstation", "DefaultDomain".ToLower());

        /// <summary>
        /// Base folder under the machine-wide application data folder shared by WriteLastUserName,
        /// WritePortal and GetPasswordFilePath.
        /// </summary>
        string GetBaseFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RapidIdentity Client for Windows"); ;
        }

        /// <summary>
        /// Overwrites the file each time; File.WriteAllText throws if the base folder does not
        /// exist yet.
        /// </summary>
        void WriteLastUserName(string un)
        {
            File.WriteAllText(Path.Combine(GetBaseFilePath(), "portalLauncher.txt"), un);
        }

        /// <summary>
        /// credential write to physical location for use in unlock
        /// </summary>
        /// <param name="encPassword"></param>
        void WriteCreds(string encPassword)

        {
            // Files go under a "creds" folder in the machine-wide public documents folder.
            String commonDocsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            Log.Debug("WriteCreds: UserData Path:" + commonDocsPath);
            String credsFolder = Path.Combine(commonDocsPath, "creds");
            String credFile = Path.Combine(credsFolder, "creds.txt");
            if (!Directory.Exists(credFile))
            {
                // Directory.CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(credsFolder);
                Log.Debug("WriteCreds: Directory created :" + credsFolder);
            }
            else
            {
                Log.Debug("WriteCreds: Directory exists :" + credsFolder); 
            }

            // Replaces any earlier content of the file.
            File.WriteAllText(credFile, encPassword);

            Log.Debug("WriteCreds: File written");

        }

        /// <summary>
        /// URl for the portal write for use by launcher
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="url"></param>
        void WritePortal(string userName, string url)
        {

            // Each character not allowed in a file name becomes '-'. Example: "CORP\ann" becomes
            // "CORP-ann", so both the folder and the file are named from it.
            userName = Path.GetInvalidFileNameChars().Aggregate(userName, (current, c) => current.Replace(c, '-'));
            string workStationFolderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RapidIdentity Client for Windows", userName);
            // Creating the per-user folder first lets the write below succeed on first use.
            Directory.CreateDirectory(workStationFolderpath);
            File.WriteAllText(Path.Combine(workStationFolderpath, Path.GetFileName(userName + ".txt")), url);

        }

        /// <summary>
        /// encrypted cached password storage per user id
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="credCrypt"></param>
        internal static void CacheLocalPassword(string userName, string password, ZALNERO.Interfaces.ICrypto credCrypt)
        {
            // The password bytes are protected by credCrypt, turned into text with
            // Encoding.Default, and the protected array is wiped before the text is written. A
            // null path from GetPasswordFilePath makes File.WriteAllText throw.
            string filePath = GetPasswordFilePath(userName);
            byte[] encrypted;
            credCrypt.Protect(System.Text.Encoding.Default.GetBytes(password), out encrypted);
            string encryptedText = System.Text.Encoding.Default.GetString(encrypted);
            APISecurity.WipeArray(ref encrypted);
            File.WriteAllText(filePath, encryptedText);
        }

        /// <summary>
        /// gets user from cached password
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        internal static byte[] GetOldPasswordBytes(string userName)
        {
            // Returns the stored text as bytes, still protected as CacheLocalPassword wrote it; a
            // missing file yields an empty array.
            string filePath = GetPasswordFilePath(userName);
            string passwordFromFile = "";

          
            if (File.Exists(filePath))
            {
                passwordFromFile = File.ReadAllText(filePath);
            }



            return Encoding.Default.GetBytes(passwordFromFile);
        }

        /// <summary>
        /// old password file for username
        /// </summary>
        /// <param name="userName"></param>
        internal static void CleanUpOldUserFiles(string userName)
        {
            // When GetPasswordFilePath returns null, File.Exists returns false and nothing is
            // deleted.
            string filePath = GetPasswordFilePath(userName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// named password file path 
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        static string GetPasswordFilePath(string userName)
        {
            // Example: "CORP\ann" yields folder ...\CORP-ann and file CORP-ann.dat, and the folder
            // is created as a side effect. Any exception, such as a null userName, makes the
            // method return null.
            try
            {
                Log.Debug("GetPasswordFilePath start");
                userName = Path.GetInvalidFileNameChars().Aggregate(userName, (current, c) => current.Replace(c, '-'));

                string baseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RapidIdentity Client for Windows", userName);
                Directory.CreateDirectory(baseFilePath);
                string filePath = Path.Combine(baseFilePath, Path.GetFileName(userName + ".dat"));
                Log.Debug("GetPasswordFilePath with user : " + userName + " and filepath " + filePath);
                return filePath;
            }
            catch (Exception)
            {
                Log.Debug("GetPasswordFilePath: File path not found");
                return null;
            }
        }

       

        /// <summary>
        /// Opens and closes a stream to the configured check URL; only a WebException counts as
        /// offline, and other exceptions pass to the caller.
        /// </summary>
        bool CheckConnection(ISettings clientConfig)
        {
            Log.Debug("Check Network Connection");
            WebClient webClient = new WebClient();
            try
            {
                using (webClient.OpenRead(clientConfig.GetSettingAsString("Communications", "ConnectionCheckURL")))
                {
                    Log.Debug("Active network connection found");
                }
                return true;
            }
            catch (WebException)
            {
                Log.Debug("No active network connection found");
                return false;
            }
        }

        /// <summary>
        /// check local domain controller is active or not
        /// </summary>
        /// <param name="clientConfig"></param>
        /// <returns></returns>
        bool ISDomainConnected(ISettings clientConfig)
        {
            // Decides between a local and a domain account, records the choice in Utilities, and
            // for a domain pings the machine's own domain name. Any exception gives false.
            Log.Debug("Check Domain Server");
            bool result = false;
            try
            {
                var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
                string domainName = ipProperties.DomainName;
                Log.Debug("Domain name : " + domainName);
                string defaultDomain = GetDefaultDomain(clientConfig).Trim();

                // An empty configured domain is treated as ".", which marks a local account.
                if (string.IsNullOrEmpty(defaultDomain))
                {
                    defaultDomain = ".";
                }
                Log.Debug("local Domain name : " + defaultDomain);
                // Compares the configured domain with the computer name using ordinal,
                // case-sensitive string equality.
                bool isLocalAccount = (defaultDomain == "." || defaultDomain == PInvoke.GetComputerName());
                Log.Debug("local computer name : " + PInvoke.GetComputerName());
                if (isLocalAccount)
                {
                  
                    result = true;
                    Utilities.IS_LOCALACCOUNT = true;

                }
                else
                {
                   
                    Utilities.DEFAULT_DOMAIN = defaultDomain;
                    Utilities.IS_LOCALACCOUNT = false;
                    Ping myPing = new Ping();
                    // Sends one ping with a 10000 ms timeout; result becomes true whenever a reply
                    // object comes back, and its Status is only logged.
                    var reply = myPing.Send(domainName, 10000);
                    if (reply != null)
                    {
                        Log.Debug(string.Format("Domain Active Status : {0} Time: {1} Address : {2}", reply.Status, reply.RoundtripTime.ToString(), reply.Address));
                        result = true;
                    }
                }
            }
            catch
            {
                Log.Debug("Domain Server not Found, ERROR: You have Some TIMEOUT issue");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sets up configuration and logging, refreshes the shared domain and network flags, then
        /// prompts for a user. If any step throws, the method reports no credential with E_NOTIMPL.
        /// </summary>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();
            try
            {
                // The outputs are filled in first so every out parameter is assigned on the
                // success path.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                // Each call creates a new factory from the "Server.configuration" file and reads
                // its current settings.
                ZALNERO.Interfaces.IFactory objFactory = new ZALNERO.RapidIdentityAPI.Factory("Server.configuration");
                ZALNERO.Interfaces.ISettings clientConfig = objFactory.CurrentConfiguration();
                objFactory.NewLogInstance();
                // The return value is not used here; its effect is through the Utilities flags it
                // sets.
                ISDomainConnected(clientConfig);
                Utilities.ISConnection = CheckConnection(clientConfig);
                // The prompt blocks here until the client API returns.
                PromptForLogon(objFactory);

                ppszOptionalStatusText = string.Empty;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                pcpcs.clsidCredentialProvider = Guid.Parse("fb153ceb-5de9-4f9f-ae3b-e52395157213");
               
                pcpcs.ulAuthenticationPackage = 0;

                Log.Debug("returning credentials to Windows");
               
                return Constants.S_OK;
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("failure in GetSerialization: {0}", ex));
            }

            // Reached only from the catch block: no credential, nothing more to do, and no status
            // icon.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
           
            Log.Debug("GetSerialization returning not implemented");
            
            return Constants.E_NOTIMPL;
        }

        /// <summary>
        /// Only logs the status codes; it gives back empty text, no icon and E_NOTIMPL.
        /// </summary>
        public int ReportResult(Int32 ntsStatus, Int32 ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();            
            Log.Debug(String.Format("Report result ntsStatus : {0} and ntsSubstatus {1}", ntsStatus, ntsSubstatus));
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return Constants.E_NOTIMPL;

            
        }

        /// <summary>
        /// Example: id 3 with only the submit-button type matches the submit entry, while id 3 with
        /// the text types matches nothing.
        /// </summary>
        private Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> FieldSearchFunctionGenerator(uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_TYPE[] allowedFieldTypes)
        {
            return x => (x.dwFieldID == dwFieldID) && allowedFieldTypes.Contains(x.cpft);
        }

        /// <summary>
        /// Called by the client API through the callback; it writes the window handle from Advise
        /// into the "state" section as "parentwindowhandle".
        /// </summary>
        public void GetCurrentState(ISettings state)
        {
            Log.Debug("API called Get current state");
            Log.Debug(string.Format("Parent handle is: {0}", _handle));
            state.SetSettingAsInt32("state", "parentwindowhandle", _handle);
        }

        /// <summary>
        /// State changes from the client API are ignored.
        /// </summary>
        public void NotifyStateChange(ISettings state)
        {
        }
    }
}
