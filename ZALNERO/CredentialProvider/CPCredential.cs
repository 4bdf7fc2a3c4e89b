/*
 * Implements a Windows logon tile that LogonUI drives: it reports fields and images, prompts
 * through an authentication client, and packs a name and password into a Kerberos unlock-logon
 * serialization for Windows. GetSerialization branches on the usage scenario and on shared static
 * flags. It runs a password change, replays a password stored in the registry after an expiry
 * change, or prompts for a new logon and caches encrypted data on disk. ReportResult sets the
 * expiry flag that makes SetSelected auto-submit into the change flow. The registry values
 * IsExpireDone, Username and NewPassword carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CredentialProvider.Interop;
using ZALNERO.Interfaces;
using Microsoft.Win32;
using static ZALNERO.RapidIdentityAPI.APISecurity;
using static ZALNERO.RapidIdentityAPI.Database.Database;
using static ZALNERO.RapidIdentityAPI.Utilities;
using System.IO;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// Exposed to COM with a fixed CLSID and no generated class interface, so LogonUI and the host
    /// provider reach this object only through the interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [Guid("EA75F03B-830E-45C8-9D6A-E612CBC9FC07")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CPCredential : IWindowsCPCredential, ICredentialProviderCredential, ICallback
    {
        /// <summary>
        /// Field ids are the dwFieldID values in the descriptor list below. GetSubmitButtonValue
        /// places a field next to the one whose id is one lower, so the submit button (3) sits
        /// beside the description (2).
        /// </summary>
        private const int FIELD_ID_DESCRIPTION = 2;
        private const int FIELD_ID_SUBMIT_BUTTON = 3;
        /// <summary>
        /// The username field is shown only in unlock and CredUI scenarios (see GetFieldState), and
        /// SetStringValue accepts text only for this id.
        /// </summary>
        private const int FIELD_ID_USERNAME = 4;

        /// <summary>
        /// Tile image field, looked up by GetBitmapValue. The descriptor list starts with this
        /// entry, so list index and field id coincide from 0 to 4.
        /// </summary>
        private const int FIELD_ID_IMAGE = 0;
        
        private const int FIELD_ID_LABEL = 1;

        /// <summary>
        /// NTSTATUS codes that ReportResult compares against its ntsStatus and ntsSubstatus.
        /// unchecked is required because these hex literals exceed int.MaxValue and would not
        /// otherwise convert to a signed int.
        /// </summary>
        private const int STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E);
        private const int STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224);
        /// <summary>
        /// ReportResult checks this only as the substatus paired with STATUS_ACCOUNT_RESTRICTION.
        /// </summary>
        private const int STATUS_PASSWORD_EXPIRED = unchecked((int)0xC0000071); //status password expire

        public string Domain;
        /// <summary>
        /// Username is overwritten by ChangePasswordLocal and ChangePasswordAD and later written to
        /// the registry by the expiry branch of GetSerialization. OldPassword and NewPassword
        /// receive what PromptForChangePassword hands back.
        /// </summary>
        public string Username;
        public string OldPassword;
        public string NewPassword;

        /// <summary>
        /// User object from the last prompt. GetSerialization and the change-password retries set
        /// it. PromptForLogon reuses it during an expiry change, and ChangePasswordAD reads its
        /// Kerberos name. Its null state gates TryChangePassword and the expiry message in
        /// ReportResult.
        /// </summary>
        private IUser user;

        /// <summary>
        /// Separate from the public Username field. It holds the text LogonUI typed into the
        /// username field (SetStringValue), or the current user in unlock and CredUI scenarios
        /// (GetFieldState). PromptForLogon uses it to pre-fill the unlock prompt.
        /// </summary>
        private string UserName { get; set; }

        /// <summary>
        /// Policy key whose dontdisplaylastusername value CurrentUser checks before revealing the
        /// last user name.
        /// </summary>
        private const string POLICY_ALLOW_FOR_DISPLAY_REGISTRY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        /// <summary>
        /// Network logon type with the default provider, passed to LogonUser to verify an offline
        /// local account without creating an interactive session.
        /// </summary>
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Returns the interactive user's name unless policy hides the last user name. Only the
        /// exact string "1" hides it. A missing value reads as empty through Convert.ToString, so
        /// absence or "0" both show the name.
        /// </summary>
        public static string CurrentUser
        {
            get
            {
                var dontShowLasttUserOnLoginScreen = Convert.ToString(Registry.GetValue(POLICY_ALLOW_FOR_DISPLAY_REGISTRY, "dontdisplaylastusername", string.Empty));

                if (dontShowLasttUserOnLoginScreen != "1")
                {
                    return PInvoke.GetUsername(true);
                }

                return string.Empty;
            }
        }
        
        private Dictionary<int, string> _fieldValues = new Dictionary<int, string>();

        /// <summary>
        /// Field layout given to LogonUI. The getters search it by id and type rather than by
        /// position. The username label reads CurrentUser once, in the field initializer when this
        /// credential is constructed, so it does not follow later policy or session changes.
        /// </summary>
        public List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> CredentialProviderFieldDescriptorList =
            new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>
            {
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                    dwFieldID = FIELD_ID_IMAGE,
                    guidFieldType = new Guid("2d837775-f6cd-464e-a745-482fd0b47493"),
                    pszLabel = String.Empty
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = FIELD_ID_LABEL,
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                    guidFieldType = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48"),
                    pszLabel = "RapidIdentity Client for Windows"
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = FIELD_ID_DESCRIPTION,
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                    pszLabel = "Click submit to begin logon"
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = FIELD_ID_SUBMIT_BUTTON,
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                    pszLabel = "Submit"
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = FIELD_ID_USERNAME,
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    guidFieldType = new Guid("da15bbe8-954d-4fd3-b0f4-1fb5b90b174b"),
                    pszLabel = CurrentUser
                }
            };

        /// <summary>
        /// Host provider. Supplies the default and tile images and the events sink that
        /// ReportResult uses to fire CredentialsChanged.
        /// </summary>
        private readonly CredentialProvider ourCPInstance;

        /// <summary>
        /// Fixed at construction. It decides the username field state, which prompt runs, and
        /// whether GetSerialization takes the change-password branch.
        /// </summary>
        private readonly _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;

        /// <summary>
        /// Stores only the host and the scenario. COM event wiring and the parent window handle
        /// arrive later through Advise.
        /// </summary>
        public CPCredential(CredentialProvider hostProvider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario)
        {
            ourCPInstance = hostProvider;
            usageScenario = scenario;
        }

        #region ICredentialProviderCredential

        /// <summary>
        /// LogonUI parent window handle captured in Advise. GetCurrentState hands it to the
        /// authentication client, which gets this object as its callback.
        /// </summary>
        private int _handle;
        private ICredentialProviderCredentialEvents credentialProviderCredentialEvents;

        /// <summary>
        /// Together these choose between the tile image and the default image in GetBitmapValue.
        /// Advise and UnAdvise set _Advised; SetSelected and SetDeselected set _Selected.
        /// </summary>
        private bool _Advised;
        private bool _Selected;

        /// <summary>
        /// Writes the expiry hand-off into the client's key in the 64-bit HKLM view. IsExpireDone
        /// becomes "1" or "0" from IS_PASSWORD_EXPIRED_PROCESS_COMPLETED, and the name and the
        /// already-encrypted password are stored as strings. The key is opened writable, never
        /// created, so if it is absent nothing is stored. Any exception is logged and swallowed.
        /// </summary>
        private void SetExpireValue(ILog log , string Username, string Password)
        {
            try
            {
                // Registry64 makes a 32-bit host reach the native key rather than the WOW6432Node
                // redirection.
                using (RegistryKey localMachineWow6432Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                {
                    using (RegistryKey rk = localMachineWow6432Key.OpenSubKey(@"SOFTWARE\Identity Automation\InstalledProducts\RapidIdentity Client for Windows", true))
                    {
                        if (rk != null)
                        {
                            rk.SetValue("IsExpireDone", IS_PASSWORD_EXPIRED_PROCESS_COMPLETED ? "1" : "0",
                                RegistryValueKind.String);
                            rk.SetValue("Username", Username, RegistryValueKind.String);
                            rk.SetValue("NewPassword", Password, RegistryValueKind.String);
                            log.Debug($"SetExpireValue: Set registry for Expire :");
                        }
                        else
                        {
                            log.Debug($"SetExpireValue: RapidIdentity Client for Windows key is not found in the Registry.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error($"SetExpireValue: Set registry for Expire:Error retrieving installfolder value: {e.Message}");
            }
        }

        /// <summary>
        /// Reads the three hand-off values. Any missing value is written as "0" and returned as
        /// "0", so after one call all three exist. If the key is absent or access throws, callers
        /// get the defaults "0", empty and empty. Values come back through ToString, so callers
        /// compare them as text.
        /// </summary>
        private void GetExpireValue(ILog log, out string IsExpireDone, out string UpdatedUsername, out string UpdatedPassword)
        {
            IsExpireDone = "0";
            UpdatedUsername = string.Empty;
            UpdatedPassword = string.Empty;

            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey rk = root.OpenSubKey(@"SOFTWARE\Identity Automation\InstalledProducts\RapidIdentity Client for Windows", true))
                {
                    if (rk == null)
                    {
                        log.Error("GetExpireValue: Registry key not found.");
                        return;
                    }

                    // --- IsExpireDone ---
                    const string isExpireKey = "IsExpireDone";
                    // Example: on a first run with an empty key, this branch writes IsExpireDone
                    // "0". SetSelected and GetSerialization then see "0" and take their normal
                    // paths.
                    var valIsExpire = rk.GetValue(isExpireKey);
                    if (valIsExpire == null)
                    {
                        rk.SetValue(isExpireKey, "0", RegistryValueKind.String);
                        log.Debug($"GetExpireValue: '{isExpireKey}' was missing. Set to '0'.");
                        IsExpireDone = "0";
                    }
                    else
                    {
                        IsExpireDone = valIsExpire.ToString();
                        log.Debug($"GetExpireValue: '{isExpireKey}' exists with value '{IsExpireDone}'.");
                    }

                    // --- Username ---
                    const string usernameKey = "Username";
                    var valUserCredential = rk.GetValue(usernameKey);
                    if (valUserCredential == null)
                    {
                        rk.SetValue(usernameKey, "0", RegistryValueKind.String);
                        log.Debug($"GetExpireValue: '{usernameKey}' was missing. Set to '0'.");
                        UpdatedUsername = "0";
                    }
                    else
                    {
                        UpdatedUsername = valUserCredential.ToString();
                        log.Debug($"GetExpireValue: '{usernameKey}' exists with value '{UpdatedUsername}'.");
                    }

                    // --- NewPassword ---
                    const string passwordKey = "NewPassword";
                    var valPasswordCredential = rk.GetValue(passwordKey);
                    if (valPasswordCredential == null)
                    {
                        rk.SetValue(passwordKey, "0", RegistryValueKind.String);
                        log.Debug($"GetExpireValue: '{passwordKey}' was missing. Set to '0'.");
                        UpdatedPassword = "0";
                    }
                    else
                    {
                        UpdatedPassword = valPasswordCredential.ToString();
                        // Only the fact that a password value exists is logged, not its content.
                        log.Debug($"GetExpireValue: '{passwordKey}' exists with value ***'.");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error($"GetExpireValue: Exception occurred while accessing registry: {e.Message}");
            }
        }

        /// <summary>
        /// Keeps LogonUI's events sink for later SetFieldState calls and takes an extra COM
        /// reference on it, which UnAdvise releases. It then asks the sink for the parent window
        /// through OnCreatingWindow, which writes the handle into a native buffer. The handle is
        /// read back into _handle.
        /// </summary>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Log.LogMethodCall();

            if (null != pcpce)
            {
                Log.Debug("saving pcpce in cerdential tile");
                credentialProviderCredentialEvents = pcpce;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
                _Advised = true;
            }

            // Native buffer for OnCreatingWindow's out parameter. It is zeroed first so that a
            // call writing nothing leaves _handle at 0, and the finally block frees it even if the
            // call throws.
            IntPtr hwndOwner = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Log.Debug("Zero out intptr hwndowner");
                Marshal.WriteInt32(hwndOwner, 0);
                Log.Debug("retrieve handle from Logon UI via OnCreatingWindow");
                pcpce.OnCreatingWindow(hwndOwner);
                Log.Debug("load handle from IntPtr");
                _handle = Marshal.ReadInt32(hwndOwner);
                Log.Debug($"handle: {_handle}  |  hwndOwner: {hwndOwner}");
            }
            finally
            {
                Marshal.FreeHGlobal(hwndOwner);
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Releases the reference Advise added and clears IS_PASSWORD_EXPIRED_PROCESS, so a tile
        /// torn down mid-change starts its next selection in the normal flow. The flag is cleared
        /// only when a sink was held; the sink and _Advised are reset in every case.
        /// </summary>
        public int UnAdvise()
        {
            Log.LogMethodCall();

            if (null != credentialProviderCredentialEvents)
            {
                Log.Debug("Releasing credential Provider Credential Events object");
                IS_PASSWORD_EXPIRED_PROCESS = false;
                Marshal.Release(Marshal.GetIUnknownForObject(credentialProviderCredentialEvents));
            }

            credentialProviderCredentialEvents = null;
            _Advised = false;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Called by LogonUI to signal that the Tile was selected.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            Log.LogMethodCall();

            // Decides whether LogonUI auto-submits on selection: pbAutoLogon 1 makes it call
            // GetSerialization at once. During an expiry change it auto-submits so the change
            // prompt appears. After a change recorded in the registry (IsExpireDone "1"), with
            // neither in-memory flag set, it hides every field and auto-submits so
            // GetSerialization replays the stored password.
            ILog log = new RapidIdentityAPI.Factory("Server.configuration").NewLogInstance();
            log.Debug("SetSelected: start");
            string IsExpireDone, UpdatedUsername, UpdatedPassword;

            GetExpireValue(log, out IsExpireDone, out UpdatedUsername, out UpdatedPassword);
            log.Debug($"SetSelected: isexpiredone {IsExpireDone}");
            
            // The expiry path returns before _Selected is set, so GetBitmapValue keeps showing the
            // default image during the change.
            if (IS_PASSWORD_EXPIRED_PROCESS)
            {
                log.Debug("SetSelected: set selected in password expired block");
                pbAutoLogon = 1;
                return HRESULT.S_OK;
            }

            if (!IS_PASSWORD_EXPIRED_PROCESS && !IS_PASSWORD_EXPIRED_PROCESS_COMPLETED && IsExpireDone == "1")
            {
                log.Debug("SetSelected: set selected when expiredone");
                // Hiding by index 0 to Count-1 works because descriptor ids run from 0 to 4 in
                // list order. For example, i = 3 hides the submit button.
                for (uint i = 0; i < CredentialProviderFieldDescriptorList.Count; i++)
                {
                    credentialProviderCredentialEvents.SetFieldState(this, i, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                }

                pbAutoLogon = 1;
                return HRESULT.S_OK;
            }

            log.Debug("SetSelected: In Default block");
            // Default path: an ordinary selection with manual submit. IS_SETTING_CP is cleared,
            // and _Selected lets GetBitmapValue switch to the tile image.
            IS_SETTING_CP = false;
            _Selected = true;

            pbAutoLogon = 0;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Clears _Selected so the default image returns on the next bitmap request. E_NOTIMPL is
        /// the status reported to LogonUI.
        /// </summary>
        public int SetDeselected()
        {
            Log.LogMethodCall();
            _Selected = false;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// The username field is visible and read-only only for unlock and CredUI; in those cases
        /// it also copies CurrentUser into UserName. Other scenarios hide it. The submit button
        /// gets focus, and every other field is shown in both tile states with no interactive
        /// state.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            Log.LogMethodCall();
            Log.Debug($"GetFieldState : IS_PASSWORD_EXPIRED_PROCESS : {IS_PASSWORD_EXPIRED_PROCESS} dwFieldID: {dwFieldID}");

            if (dwFieldID == FIELD_ID_USERNAME)
            {
                if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION || usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                {
                    UserName = CurrentUser;
                    pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_READONLY;
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                }
                else
                {
                    pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                }
            }
            else if(dwFieldID == FIELD_ID_SUBMIT_BUTTON)
            {
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
            }
            else
            {
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
            }

            return HRESULT.S_OK;
        }

        /// <summary>
        /// Looks up a per-field value by id and returns empty when none is stored, never null.
        /// </summary>
        public string GetFieldString(int fieldId)
        {
            Log.LogMethodCall();
            Log.Debug($" GetFieldString: fieldID {fieldId}");

            if (_fieldValues.TryGetValue(fieldId, out var returnvalue))
            {
                Log.Debug(" GetFieldString: value: " + returnvalue);
                return returnvalue;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the static label for text-type fields and the submit button. For example, id 2
        /// gives the description text, and id 4 gives the user name captured at construction. The
        /// image field (id 0) or an unknown id yields an empty string with E_NOTIMPL.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            Log.LogMethodCall();
            Log.Debug($"dwFieldID = {dwFieldID}");

            var FieldSearchFunction =
                FieldSearchFunctionGenerator(dwFieldID, new[]
                {
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT,
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK,
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON
                });

            
            // First cannot throw here because Any has just found a match with the same predicate.
            if (CredentialProviderFieldDescriptorList.Any(FieldSearchFunction))
            {
                Log.Debug("locating value attempt");
                var descriptor = CredentialProviderFieldDescriptorList.First(FieldSearchFunction);
                ppsz = descriptor.pszLabel;
                Log.Debug("descriptor.pszLabel = " + ppsz);
                return HRESULT.S_OK;
            }


            ppsz = string.Empty;
            Log.Debug("returning not implemented");
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Writes an HBITMAP into LogonUI's out pointer. Ids that are not the tile image get the
        /// provider's default image. The tile image itself shows the tile picture only while the
        /// tile is advised and selected. GetHbitmap creates a new GDI bitmap on every call, so each
        /// request yields a fresh handle.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, IntPtr phbmp)
        {
            Log.LogMethodCall();
            Log.Debug($"dwFieldID = {dwFieldID}");

            var FieldSearchFunction =
                FieldSearchFunctionGenerator(dwFieldID, new[]
                {
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                });

            // we don't have controlId info, use default image.
            if (!CredentialProviderFieldDescriptorList.Any(FieldSearchFunction))
            {
                Log.Debug("Load cpImage hbitmap");
                Marshal.WriteIntPtr(phbmp, ourCPInstance.cpImage.GetHbitmap());
                Log.Debug("Load cpImage hbitmap complete");
                return HRESULT.S_OK;
            }

            // only load tileImage for interacting with UI, load cpImage otherwise
            if (!_Advised || (_Advised && !_Selected))
            {
                Log.Debug("Load cpImage hbitmap");
                Marshal.WriteIntPtr(phbmp, ourCPInstance.cpImage.GetHbitmap());
                Log.Debug("Load cpImage hbitmap complete");
                return HRESULT.S_OK;
            }
            else 
            {
                Log.Debug("Load tileImage hbitmap");
                Marshal.WriteIntPtr(phbmp, ourCPInstance.tileImage.GetHbitmap());
                Log.Debug("Load tileImage hbitmap complete");
                return HRESULT.S_OK;
            }
        }

        /// <summary>
        /// The descriptor list holds no checkbox, so no id matches. Both paths report unchecked
        /// with E_NOTIMPL, and only the matching path would copy a label.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            Log.LogMethodCall();

            var FieldSearchFunction =
                FieldSearchFunctionGenerator(dwFieldID, new[]
                {
                    _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX,
                });

            if (CredentialProviderFieldDescriptorList.Any(FieldSearchFunction))
            {
                var descriptor = CredentialProviderFieldDescriptorList.First(FieldSearchFunction);
                pbChecked = 0;
                ppszLabel = descriptor.pszLabel;
                return HRESULT.E_NOTIMPL;
            }

            pbChecked = 0;
            ppszLabel = string.Empty;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Places the button next to the field whose id is one lower. For id 3 that is 2, the
        /// description text. An id that is not the submit button gives 0 with E_NOTIMPL.
        /// </summary>
        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            Log.LogMethodCall();

            var FieldSearchFunction =
                FieldSearchFunctionGenerator(dwFieldID, new[] { _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON });

            if (CredentialProviderFieldDescriptorList.Any(FieldSearchFunction))

            {
                var descriptor = CredentialProviderFieldDescriptorList.First(FieldSearchFunction);
                pdwAdjacentTo = descriptor.dwFieldID - 1;
                return HRESULT.S_OK;
            }

            pdwAdjacentTo = 0;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// No combobox descriptors exist, so every path reports zero items, selection 0 and
        /// E_NOTIMPL.
        /// </summary>
        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            Log.LogMethodCall();

            var FieldSearchFunction =
                FieldSearchFunctionGenerator(dwFieldID, new[] { _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX });

            if (CredentialProviderFieldDescriptorList.Any(FieldSearchFunction))
            {
                CredentialProviderFieldDescriptorList.First(FieldSearchFunction);
                pcItems = 0;
                pdwSelectedItem = 0;
            }

            pcItems = 0;
            pdwSelectedItem = 0;
            return HRESULT.E_NOTIMPL;
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            Log.LogMethodCall();
            ppszItem = string.Empty;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Accepts only the username field. Its text lands in UserName, which PromptForLogon later
        /// uses to pre-fill the unlock prompt. Any other id returns E_NOTIMPL and is dropped.
        /// </summary>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            Log.LogMethodCall();
            Log.Debug("SetStringValue: start");
            Log.Debug($"fieldID {dwFieldID} value: {psz}");
            if (dwFieldID == FIELD_ID_USERNAME)
            {
                UserName = psz;
                return HRESULT.S_OK;
            }

            return HRESULT.E_NOTIMPL;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            Log.LogMethodCall();
            return HRESULT.E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            Log.LogMethodCall();
            return HRESULT.E_NOTIMPL;
        }

        public int CommandLinkClicked(uint dwFieldID)
        {
            Log.LogMethodCall();
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Starts the named service only when it is fully stopped, then waits up to 30 seconds for
        /// Running. A service in any other state, including a pending one, is left alone. A missing
        /// service, an access failure or a timeout is logged and not rethrown.
        /// </summary>
        public static void TryRestartWinService(string serviceName)
        {
            var _log = new RapidIdentityAPI.Factory((Dictionary<string, string>)null).NewLogInstance();
            var controller = new ServiceController(serviceName);

            try
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));
                    _log.Debug($"Starting {serviceName}");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"TryRestartWinService: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the authentication client's expired-password prompt with this object as its
        /// callback and returns the user object the prompt produced, which may be null after a
        /// cancel or timeout. The old and new passwords come from the shared LOCAL_PWD_OLD and
        /// LOCAL_PWD_NEW, not from the prompt's return value. If the prompt throws, the user object
        /// passed in is returned.
        /// </summary>
        private IUser PromptForChangePassword(IUser UserObj, out string Oldpassword, out string newPassword)
        {
            Log.LogMethodCall();

            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();

            log.Debug($"PromptForChangePassword: usage scnerio {usageScenario}");
            log.Debug($"PromptForChangePassword: creating client API instance");

            // Configuration and callback are set before prompting. The callback is this object,
            // whose GetCurrentState supplies the parent window handle.
            IAuthentication authKeeper = factory.NewClientInstance("") as IAuthentication;
            (authKeeper as IRapidIdentityClient).SetConfiguration(currentConfig);
            (authKeeper as IRapidIdentityClient).SetCallback(this);

            bool success = false;
            bool authenticated = false;
            try
            {
                log.Debug("PromptForChangePassword...attempt");
                UserObj = authKeeper.PromptForExpiredPassword(UserObj, factory, currentConfig, "CP");

                if (UserObj == null)
                {
                    log.Debug($"PromptForChangePassword: User object is null ");
                }
                else
                {
                    log.Debug($"PromptForChangePassword: User object is not null ");
                }
                
                log.Debug($"PromptForChangePassword: after getting prompt... IS_PASSWORD_EXPIRED_PROCESS {IS_PASSWORD_EXPIRED_PROCESS} ");
                log.Debug($"PromptForChangePassword: after getting prompt... Old password  New password  ");
               log.Debug("PromptForChangePassword ..complete");
            }
            catch (Exception e)
            {
                log.Debug("PromptForChangePassword: failure authenticating a user: " + e.ToString());
            }

            if (authenticated)
            {
                string username = UserObj.SessionAccount.GetSettingAsString("useridentity", "username");
                log.Debug("user name: " + username);
                success = !(String.IsNullOrEmpty(username));
                log.Debug($"haveUser: {success}");
            }

            // Outs are filled after the prompt so that they carry whatever the prompt flow left in
            // the shared password fields. Either branch below returns UserObj.
            Oldpassword = LOCAL_PWD_OLD;
            newPassword = LOCAL_PWD_NEW;

            if (success)
            {
                log.Debug($"PromptForChangePassword: after getting prompt : in haveuser");
                return UserObj;
            }
            else
            {
                log.Debug($"PromptForChangePassword: after getting prompt : outside haveuser");
                return UserObj;
            }
        }

        /// <summary>
        /// During an expiry change it reuses the stored user. Otherwise it creates a new one and,
        /// for unlock, pre-fills the locked session's name. It returns the user only when
        /// authentication succeeded and left both a username and password bytes. A failure, an
        /// exception or an empty value gives null, which GetSerialization treats as a cancel.
        /// </summary>
        private IUser PromptForLogon(IFactory f)
        {
            Log.LogMethodCall();
            Log.Debug($"prompting for user start...attempt IS_PASSWORD_EXPIRED_PROCESS {IS_PASSWORD_EXPIRED_PROCESS} ");
            ISettings currentConfig = f.CurrentConfiguration();
            Log.Debug("creating new user object instance");

            IUser currentUser = null;
            if (IS_PASSWORD_EXPIRED_PROCESS)
            {
                currentUser = user;
            }
            else
            {
                currentUser = f.NewUser();
                if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                {
                    // The null-conditional check skips the pre-fill when UserName was never set or
                    // is empty.
                    if (UserName?.Length > 0)
                    {
                        currentUser.SessionAccount.SetSettingAsString("useridentity", "username", UserName);
                    }
                }
            }

            Log.Debug("creating client API instance");
            IAuthentication authKeeper = f.NewClientInstance("") as IAuthentication;

            (authKeeper as IRapidIdentityClient).SetConfiguration(currentConfig);
            (authKeeper as IRapidIdentityClient).SetCallback(this);

            bool success = false;
            bool authenticated = false;
            try
            {
                Log.Debug("prompting for user...attempt");
                authenticated = authKeeper.AuthenticateAnyUser(currentUser, "CP");
                Log.Debug($"prompting for user after getting prompt... IS_PASSWORD_EXPIRED_PROCESS {IS_PASSWORD_EXPIRED_PROCESS} ");
                Log.Debug("prompting for user...complete");
            }
            catch (Exception e)
            {
                Log.Debug("failure authenticating a user: " + e.ToString());
            }

            if (authenticated)
            {
                string username = currentUser.SessionAccount.GetSettingAsString("useridentity", "username");
                Log.Debug("user name: " + username);
                byte[] password = currentUser.SessionAccount.GetSettingAsBytes("useridentity", "password");
                success = !(String.IsNullOrEmpty(username)) && (password.Length != 0);
                Log.Debug($"haveUser: {success}");
            }

            if (success)
            {
                return currentUser;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same contract as PromptForLogon, but for the CredUI scenario. It uses the credential
        /// client instance with an empty mode string, always starts from a new user, and checks the
        /// password bytes for null before their length.
        /// </summary>
        private IUser PromptForCredUI(IFactory factory)
        {
            Log.LogMethodCall();
            Log.Debug("creating new user object instance");
            IUser newUser = factory.NewUser();
            Log.Debug("creating client cred API instance");
            IAuthentication authKeeper = factory.NewCredClientInstance("");

            bool success = false;
            bool authenticated = false;
            try
            {
                Log.Debug("prompting for user...attempt");
                authenticated = authKeeper.AuthenticateAnyUser(newUser, "");
                Log.Debug("prompting for user...complete");
            }
            catch (Exception e)
            {
                Log.Debug("failure authenticating a user: " + e.ToString());
            }

            if (authenticated)
            {
                string username = newUser.SessionAccount.GetSettingAsString("useridentity", "username");
                Log.Debug("user name: " + username);
                byte[] password = newUser.SessionAccount.GetSettingAsBytes("useridentity", "password");
                success = !(String.IsNullOrEmpty(username)) && (password != null && password.Length != 0);
                Log.Debug($"haveUser: {success}");
            }

            if (success)
            {
                return newUser;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the user's id and name forms through the database helper. Any exception is logged
        /// and reported as false, so the caller's synchronous wait gets a value instead of an
        /// exception.
        /// </summary>
        public async Task<bool> SaveUserCacheMapping(IUser user)
        {
            try
            {
                return await RapidIdentityAPI.Database.Database.SaveUserData(user.UserID, user.KerberosName,
                    user.UserPrincipalName, user.SamAccountName, user.Usernames);
            }
            catch (Exception ex)
            {
                Log.Debug($"{ex.Message}\nMore error details:\n{ex.InnerException}");
                return false;
            }
        }

        /// <summary>
        /// Callers trim this and treat an empty result as ".", meaning the local machine.
        /// </summary>
        private string GetDefaultDomain(ISettings clientConfig)
        {
            return clientConfig.GetSettingAsString("Workstation", "defaultdomain");
        }

        /// <summary>
        /// Per-machine folder under CommonApplicationData where the last-user file and per-user
        /// folders live.
        /// </summary>
        private string GetBaseFilePath()
        {
            var folder = Environment.SpecialFolder.CommonApplicationData;
            var commonAppData = Environment.GetFolderPath(folder);
            return Path.Combine(commonAppData, "RapidIdentity Client for Windows");
        }
        /// <summary>
        /// Overwrites portalLauncher.txt with the given text; GetSerialization passes the encrypted
        /// user name. File.WriteAllText does not create folders, so the base folder must already
        /// exist.
        /// </summary>
        private void WriteLastUserName(string un)
        {
            var baseFilepath = GetBaseFilePath();
            var lastUserNameFile = Path.Combine(baseFilepath, "portalLauncher.txt");
            File.WriteAllText(lastUserNameFile, un);
        }

        /// <summary>
        /// Replaces creds\creds.txt under the public documents folder with the encrypted text.
        /// Directory.CreateDirectory does nothing when the folder already exists, so either branch
        /// leaves the folder in place before writing.
        /// </summary>
        private void WriteCreds(string encPassword)
        {
            var commonDocsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            Log.Debug("WriteCreds: UserData Path:" + commonDocsPath);

            var commonDocs = Path.Combine(commonDocsPath, "creds");
            var credFile = Path.Combine(commonDocs, "creds.txt");

            if (!Directory.Exists(credFile))
            {
                Directory.CreateDirectory(commonDocs);
                Log.Debug("WriteCreds: Directory created :" + commonDocs);
            }
            else
            {
                Log.Debug("WriteCreds: Directory exists :" + commonDocs);
            }

            File.WriteAllText(credFile, encPassword);
            Log.Debug("WriteCreds: File written");
        }

        /// <summary>
        /// Writes the encrypted token-login URL to a per-user folder and file named after the user,
        /// with characters that are invalid in file names replaced by '-'. For example, "PC1\ann"
        /// gives folder "PC1-ann" and file "PC1-ann.txt".
        /// </summary>
        private void WritePortal(string userName, string url)
        {
            // sanitize userName
            userName = Path.GetInvalidFileNameChars().Aggregate(userName, (current, c) => current.Replace(c, '-'));

            var folder = Environment.SpecialFolder.CommonApplicationData;
            var commonAppData = Environment.GetFolderPath(folder);
            var fileName = Path.Combine(commonAppData, "RapidIdentity Client for Windows", userName);
            Directory.CreateDirectory(fileName);
            var tokenLoginFileName = Path.Combine(fileName, Path.GetFileName(userName + ".txt"));
            File.WriteAllText(tokenLoginFileName, url);
        }

        /// <summary>
        /// Encrypts the password and replaces the user's .dat file with the result as text.
        /// GetOldPasswordBytes reads it back for later changes. The encrypted buffer is wiped after
        /// writing.
        /// </summary>
        private void CacheLocalPassword(string userName, string password, ICrypto credCrypt)
        {
            var filename = GetPasswordFilePath(userName);
            // Bytes go through Encoding.Default to a string for File.WriteAllText, and
            // GetOldPasswordBytes uses the same encoding to turn the text back into bytes.
            credCrypt.Protect(System.Text.Encoding.Default.GetBytes(password), out var encrypted);
            File.WriteAllText(filename, System.Text.Encoding.Default.GetString(encrypted));
            WipeArray(ref encrypted);
            
        }

        /// <summary>
        /// Returns the stored encrypted bytes, or an empty array when no file exists. Callers test
        /// the length to mean "nothing cached".
        /// </summary>
        private byte[] GetOldPasswordBytes(string userName)
        {
            var filename = GetPasswordFilePath(userName);
            var fileContents = "";
            if (File.Exists(filename))
            {
                fileContents = File.ReadAllText(filename);
            }

            return System.Text.Encoding.Default.GetBytes(fileContents);
        }

        /// <summary>
        /// Called after a local account is newly created, so that account does not keep an earlier
        /// cached password file.
        /// </summary>
        private void CleanUpOldUserFiles(string userName)
        {
            var filename = GetPasswordFilePath(userName);
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Builds the path CommonApplicationData, then the client folder, then the user's folder,
        /// then user.dat, with invalid file-name characters replaced by '-'. The user folder is
        /// created as a side effect. Any failure is logged and yields null, which the file helpers
        /// pass on to the File calls.
        /// </summary>
        private string GetPasswordFilePath(string userName)
        {
            try
            {
                Log.Debug("GetPasswordFilePath start");
                // sanitize userName
                userName = Path.GetInvalidFileNameChars().Aggregate(userName, (current, c) => current.Replace(c, '-'));

                var folder = Environment.SpecialFolder.CommonApplicationData;
                var commonAppData = Environment.GetFolderPath(folder);
                var fileName = Path.Combine(commonAppData, "RapidIdentity Client for Windows", userName);
                Directory.CreateDirectory(fileName);
                var passFile = Path.Combine(fileName, Path.GetFileName(userName + ".dat"));
                Log.Debug("GetPasswordFilePath with user : " + userName + " and filepath " + passFile);
                return passFile;
            }
            catch(Exception)
            {
                Log.Debug("GetPasswordFilePath: File path not found");
                return null;
            }
            
        }
        /// <summary>
        /// Treats a successful open of the configured ConnectionCheckURL as online. The stream is
        /// only opened and closed, never read. A WebException means offline; any other exception
        /// propagates to the caller.
        /// </summary>
        private bool CheckConnection(ISettings clientConfig)
        {
            Log.Debug("Check Network Connection");
            using (var client = new WebClient())
            {
                try
                {
                    using (client.OpenRead(clientConfig.GetSettingAsString("Communications", "ConnectionCheckURL")))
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
        }

        /// <summary>
        /// Decides between local and domain mode and sets IS_LOCALACCOUNT and DEFAULT_DOMAIN as
        /// side effects. A configured default domain of "." or this computer's name counts as local
        /// and as connected, with no network test. Otherwise it pings the machine's own DNS domain
        /// with a 10-second timeout. Any exception, including a ping failure, returns false.
        /// </summary>
        private bool ISDomainConnected(ISettings clientConfig)
        {
            Log.Debug("Check Domain Server");
            bool result = false;

            try
            {
                var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
                var domainName = ipProperties.DomainName;
                Log.Debug($"Domain name : {domainName}");
                
                var defaultDomain = GetDefaultDomain(clientConfig).Trim();
                // An empty or whitespace default domain becomes "." after Trim, so an unconfigured
                // machine is treated as a local account.
                if (string.IsNullOrEmpty(defaultDomain))
                {
                    defaultDomain = ".";
                }
                Log.Debug($"local Domain name : {defaultDomain}");
                var computerName = PInvoke.GetComputerName();
                var isLocalAccount = defaultDomain == "." || defaultDomain == computerName;
                Log.Debug($"local computer name : {computerName} isLocalAccount {isLocalAccount}");

                if (isLocalAccount)
                {
                    result = true;
                    IS_LOCALACCOUNT = true;
                }
                else
                {
                    DEFAULT_DOMAIN = defaultDomain;
                    IS_LOCALACCOUNT = false;
                    Ping pingSender = new Ping();
                    // The ping target is the domain the machine is joined to, from
                    // IPGlobalProperties, not the configured default domain stored above.
                    var reply = pingSender.Send(domainName,10000);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        Log.Debug($"Domain Active Status : {reply.Status} Time: {reply.RoundtripTime.ToString()} Address : {reply.Address}");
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
        /// Changes a local account's password through the helper and, only on success, caches the
        /// new password encrypted for the next change. Username is set to the account name whether
        /// or not the change worked. The result is false on a refusal or an exception.
        /// </summary>
        public bool ChangePasswordLocal(string name, string OldPassword, string NewPassword, ILocalAccountControl LocalAccountHelper)
        {
            bool result = false;
            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();
            ICrypto credCrypt = factory.NewDefaultCrypto();
            bool IsSet = false;
            try
            {
                if (!(LocalAccountHelper.Changepassword(name, OldPassword, NewPassword)))
                {
                    log.Debug("ChangePasswordLocal: Password not updated for local user and set 1325 error code for local.");
                }
                else
                {
                    IsSet = true;
                    log.Debug($"ChangePasswordLocal: change passowrd for local :{IsSet}");
                    CacheLocalPassword(name, NewPassword, credCrypt);
                }

                Username = name;
                result = IsSet;
            }
            catch (Exception ex)
            {
                log.Debug($"ChangePasswordLocal: exception {ex.Message} block :{IsSet}");
                result = false;
            }
            finally
            {
                log.Debug($"ChangePasswordLocal: Finally block :{IsSet}");
                
            }
            return result;
        }
        public bool ChangePasswordAD(string OldPassword, string NewPassword)
        {
            bool result = false;
            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();
          
            try
            {
                // Need to split here for Default Domain to fetch only domain with no additional character on packing.
                string defaultDomain = DEFAULT_DOMAIN.Split('.')[0];
                Username = user.KerberosName.Split('@')[0];
                log.Debug($"ChangePasswordAD: Domain {defaultDomain} , Username {Username} OldPassword .. NewPassword ..");
                uint ntsStatus = PInvoke.ChangeExpiredPasswordKerberos(defaultDomain, Username, OldPassword, NewPassword);
                log.Debug($"ChangePasswordAD: result for change from AD  {(int)ntsStatus} , Username {Username} defaultDomain {defaultDomain}");

                AD_CHANGE_PASSWORD_RESULT = ntsStatus;

                if (ntsStatus != 0)
                {
                    log.Debug($"ChangePasswordAD: result for change passowrd fail for AD  {(int)ntsStatus} , Username {Username} defaultDomain {defaultDomain}");
                    result = false;
                }
                else
                {
                    result = true;
                    log.Debug($"ChangePasswordAD: change passowrd for AD :{result}");
                }
                // Username ends as the full Kerberos name, which the expiry branch of
                // GetSerialization writes to the registry.
                Username = user.KerberosName;

            }
            catch (Exception ex)
            {
                log.Error($"Change AD password: {ex.Message}");
                log.Debug($"ChangePasswordAD: Finally block :{result}");
                result = false;
            }
            finally
            {
                log.Debug($"ChangePasswordAD: Finally block :{result}");
                
            }

            return result;
        }

        /// <summary>
        /// Applies a password change with retries and records the outcome in
        /// IS_LAST_PASSWORD_CHANGE_SUCCESSFUL. Local accounts use the cleaned LOCAL_USERNAME with
        /// LOCAL_PWD_OLD and up to three re-prompts. Domain accounts use the given passwords and up
        /// to four re-prompts. A null user returns false at once and clears the expiry flag.
        /// </summary>
        private bool TryChangePassword(string OldPassword, string NewPassword)
        {
            bool result = false;
            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();
            ICrypto credCrypt = factory.NewDefaultCrypto();
            if (user != null)
            {
                try
                {
                    if (IS_LOCALACCOUNT)
                    {
                        log.Debug($"IsPasswordChange: local user");

                        // Remove Not supporting character for Local users
                        string username = LOCAL_USERNAME;
                        // Keeps only letters, digits and underscore, then cuts to 19 characters,
                        // the same cleaning the logon path applies before creating the account.
                        // For example, "ann.lee-2" becomes "annlee2".
                        username = Regex.Replace(username, "[^a-zA-Z0-9_]+", "");
                        username = username.Substring(0, Math.Min(19, username.Length));
                        username = Path.GetInvalidFileNameChars().Aggregate(username, (current, c) => current.Replace(c, '-'));
                      
                        log.Debug($"IsPasswordChange: Domain {DEFAULT_DOMAIN} , Username {username} OldPassword *** NewPassword *** ");
                        var LocalAccountHelper = (factory as IFactory2).NewLocalAccountHelper("windows");
                        // The old password passed is the shared LOCAL_PWD_OLD, not this method's
                        // OldPassword parameter.
                        result = ChangePasswordLocal(username, LOCAL_PWD_OLD, NewPassword, LocalAccountHelper);

                        if (!result)
                        {
                            IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = false;
                        }
                        else
                        {
                            IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = true;
                        }

                        int defaultTry = 3;
                        int i = 0;
                        // Each pass re-prompts and retries until a change succeeds. A null user
                        // from the prompt breaks early, which leaves i below 3, so control skips
                        // the block below and reaches the SaveCreds check.
                        for (i = 0; i < defaultTry; i++)
                        {
                            log.Debug($"IsPasswordChange: change passowrd for local in loop ischanged :{result} i {i}");
                            if (result)
                            {
                                break;
                            }

                            IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;

                            user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);

                            if (user == null)
                            {
                                break;
                            }

                            result = ChangePasswordLocal(username, LOCAL_PWD_OLD, NewPassword, LocalAccountHelper);
                        }

                        // Reached when all three retries ran, whether or not the last one
                        // succeeded. On failure, LOCAL_PWD_NEW is reset to the old password and
                        // the prompt is shown once more. Either way the result returns here
                        // without reaching SaveCreds.
                        if (i == defaultTry)
                        {
                            log.Debug($"IsPasswordChange: change passowrd for local in loop ischanged :{result} i {i} , when loop end");
                            if (!result)
                            {
                                LOCAL_PWD_NEW = LOCAL_PWD_OLD;
                                user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);
                            }
                            return result;
                        }
                    }
                    else
                    {
                        // Domain accounts pass the caller's old and new passwords straight to
                        // Kerberos. The retries below refill them from PromptForChangePassword's
                        // outs.
                        result = ChangePasswordAD(OldPassword, NewPassword);

                        if (!result)
                        {
                            IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = false;
                        }
                        else
                        {
                            IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = true;
                        }

                        int defaultTry = 4;
                        int i = 0;
                        for (i = 0; i < defaultTry; i++)
                        {
                            log.Debug($"IsPasswordChange: change passowrd for AD in loop ischanged :{result} i {i}");
                            if (result)
                            {
                                break;
                            }

                            IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;

                            user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);

                            if (user == null)
                            {
                                break;
                            }

                            result = ChangePasswordAD(OldPassword, NewPassword);
                        }

                        // As in the local branch, a run through all four retries returns directly
                        // and skips SaveCreds, even if the final retry succeeded.
                        if (i == defaultTry)
                        {
                            log.Debug($"IsPasswordChange: change passowrd for AD ischanged :{result} i {i} , loop end");
                            return result;
                        }
                    }

                    // Reached after success on the first try, success before the retry limit, or
                    // an early break on a null prompt. Only a true result saves the new password
                    // to the shared creds file.
                    if (result)
                    {
                        log.Debug($"IsPasswordChange: change passowrd for local :{result}");
                        SaveCreds(NewPassword, credCrypt);
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"IsPasswordChange: result for login excepption  {ex.Message}");
                    result = false;
                }
            }
            else
            {
                log.Debug("IsPasswordChange: user null");
                // The user field is still null here, so the expiry flow is cleared and the change
                // is reported as failed.
                if (user == null)
                {
                    log.Debug("IsPasswordChange: User is null so canceled, or operation timed out");
                    IS_PASSWORD_EXPIRED_PROCESS = false;
                    result = false;
                }

            }

            log.Debug($"IsPasswordChange: Ischanged :{result}");
            return result;
        }

        /// <summary>
        /// Encrypts the password, wipes the plain byte buffer, and replaces creds.txt with the
        /// encrypted text through WriteCreds.
        /// </summary>
        public void SaveCreds(string password, ICrypto credCrypt)
        {

            credCrypt.Protect(System.Text.Encoding.Default.GetBytes(password), out var encrypted);
            var enc = System.Text.Encoding.Default.GetString(encrypted);
            WipeArray(ref encrypted);
            WriteCreds(enc);
        }

        /// <summary>
        /// Called by LogonUI on submit. The change-password scenario runs a change and returns
        /// without credentials. During an expiry change it runs the change and stores the encrypted
        /// new password in the registry. After a recorded change (IsExpireDone "1") it logs on with
        /// the stored name and password. Otherwise it prompts, caches local data and packs new
        /// credentials. An exception that escapes every inner handler ends as not finished with
        /// E_NOTIMPL.
        /// </summary>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();

            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();

            try
            {
                log.Debug($"GetSerialization start when Password expire value is :{IS_PASSWORD_EXPIRED_PROCESS} and usagescnerio {usageScenario}");
                // Finished is set up front; only the exception paths switch the response to
                // CPGSR_NO_CREDENTIAL_NOT_FINISHED.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                // ISDomainConnected must run first because it sets IS_LOCALACCOUNT and
                // DEFAULT_DOMAIN, which every branch below reads.
                var IsdomainConnected = ISDomainConnected(currentConfig);
                var ISnetworkConnection = CheckConnection(currentConfig);

                log.Debug($"GetSerialization: usageScenario block: {usageScenario}");
                
                ISConnection = ISnetworkConnection;
                IS_DOMAIN_CONNECTED = IsdomainConnected;

                string IsExpireDone, UpdatedUsername, UpdatedPassword;
                GetExpireValue(log, out IsExpireDone, out UpdatedUsername, out UpdatedPassword);
                log.Debug($"GetSerialization: isexpiredone: {IsExpireDone}");

                if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                {
                    // LOCAL_USERNAME is filled from the text after the last backslash of the
                    // session name, and only when it is still empty. For example, "PC1\ann" gives
                    // "ann".
                    var sessionUserName = PInvoke.GetUsername(true);
                    if (String.IsNullOrWhiteSpace(LOCAL_USERNAME))
                    {
                        LOCAL_USERNAME = sessionUserName.Split('\\').Last();
                    }
                    log.Debug($"GetSerialization: usageScenario block: {usageScenario} ,session Username {sessionUserName}");
                 
                    if (ISConnection)
                    {
                        // Raised only for the length of this change and lowered before the success
                        // return.
                        IS_SESSION_CHANGE_PASSWORD = true;
                        if (IS_LOCALACCOUNT)
                        {
                            ICrypto credCrypt = factory.NewDefaultCrypto();
                            (factory as IFactory2).NewLocalAccountHelper("windows");

                            // A local change needs the cached old password. Without a .dat file
                            // for the user, no prompt is shown and control goes straight to the
                            // success return.
                            byte[] oldPassword = GetOldPasswordBytes(LOCAL_USERNAME);
                            if (oldPassword != null && oldPassword.Length > 0)
                            {
                                credCrypt.UnProtect(oldPassword, out var decBytes1);
                                if (decBytes1 != null && decBytes1.Length > 0)
                                {
                                    // The decrypted text becomes LOCAL_PWD_OLD, the old password
                                    // TryChangePassword passes to the local account helper.
                                    LOCAL_PWD_OLD = System.Text.Encoding.Default.GetString(decBytes1);

                                }
                                WipeArray(ref decBytes1);
                                user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);
                                log.Debug("using existing account old password in string old password  ... new password ...");
                                if (!String.IsNullOrWhiteSpace(OldPassword) && !String.IsNullOrWhiteSpace(NewPassword))
                                {
                                    IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = TryChangePassword(OldPassword, NewPassword);
                                    // Only a password that was set is cached, under the local account's
                                    // name that GetOldPasswordBytes reads; LOCAL_PWD_NEW is the last one entered.
                                    if (IS_LAST_PASSWORD_CHANGE_SUCCESSFUL)
                                    {
                                        CacheLocalPassword(LOCAL_USERNAME, LOCAL_PWD_NEW, credCrypt);
                                    }
                                }
                            }
                        }
                        else if (IS_DOMAIN_CONNECTED)
                        {
                            try
                            {
                                // The domain change runs inside its own try, so a failure here is
                                // logged and still leads to the success return below.
                                user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);
                                log.Debug($"GetSerialization:Get old password .... new passord....");
                                if (!String.IsNullOrWhiteSpace(OldPassword) && !String.IsNullOrWhiteSpace(NewPassword))
                                {
                                    IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = TryChangePassword(OldPassword, NewPassword);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Debug($"GetSerialization:exception {ex.Message} ");
                            }
                        }

                        IS_SESSION_CHANGE_PASSWORD = false;
                        log.Debug("GetSerialization: End after password update");
                        ppszOptionalStatusText = null;
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                        // The change-password scenario returns S_OK with a zero-filled
                        // serialization whatever the change outcome. The outcome is kept only in
                        // IS_LAST_PASSWORD_CHANGE_SUCCESSFUL.
                        return HRESULT.S_OK;
                    }

                    // Offline, the change is not attempted. An error text and icon are returned
                    // with E_FAIL.
                    ppszOptionalStatusText = "No Active Network conenction, Change password process cancled. ";
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HRESULT.E_FAIL;
                }
                else
                {
                    if (IS_PASSWORD_EXPIRED_PROCESS)
                    {
                        log.Debug(
                            $"GetSerialization start when Password expire value is :{IS_PASSWORD_EXPIRED_PROCESS} ,IS_PASSWORD_EXPIRED_PROCESS_COMPLETED:  {IS_PASSWORD_EXPIRED_PROCESS_COMPLETED} and usagescnerio {usageScenario} utility user {LOCAL_USERNAME}");
                        // The change runs only when the prompt left both passwords filled.
                        // Otherwise the success test below sees whatever
                        // IS_LAST_PASSWORD_CHANGE_SUCCESSFUL already held.
                        user = PromptForChangePassword(CurrentUserObj, out OldPassword, out NewPassword);
                        if (!String.IsNullOrWhiteSpace(OldPassword) && !String.IsNullOrWhiteSpace(NewPassword))
                        {
                            IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = TryChangePassword(OldPassword, NewPassword);
                        }
                        if (IS_LAST_PASSWORD_CHANGE_SUCCESSFUL)
                        {
                            IS_PASSWORD_EXPIRED_PROCESS = false;

                            log.Debug($"GetSerialization: SetExpireValue Username {Username} Password ...");
                            // The password stored is LOCAL_PWD_NEW as left by the prompt. It is
                            // encrypted before SetExpireValue writes it.
                            NewPassword = LOCAL_PWD_NEW;
                            factory.NewDefaultCrypto().Protect(System.Text.Encoding.Default.GetBytes(NewPassword), out var encrypted);
                            var enc = System.Text.Encoding.Default.GetString(encrypted);
                            // SetExpireValue records IsExpireDone from
                            // IS_PASSWORD_EXPIRED_PROCESS_COMPLETED before the next line clears
                            // it. The registry flag therefore reflects what the prompt flow set,
                            // and it decides whether SetSelected later auto-submits into the
                            // replay path.
                            SetExpireValue(log, Username, enc);

                            IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;
                            ppszOptionalStatusText = null;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                            log.Debug("GetSerialization: End after password update");
                            return HRESULT.S_OK;
                        }
                        // A failed expiry change clears both expiry flags, resets the success flag
                        // to true and fails with an error icon. The next submit then starts as a
                        // normal logon.
                        log.Debug($"GetSerialization: call change password again");
                        IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;
                        IS_PASSWORD_EXPIRED_PROCESS = false;
                        IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = true;
                        ppszOptionalStatusText = null;
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return HRESULT.E_FAIL;
                    }

                    // Replay after a recorded change: the name and the encrypted password come
                    // from the registry. A local account uses the computer name as its domain, and
                    // a domain account an empty domain.
                    if (IsExpireDone == "1")
                    {
                        log.Debug($"GetSerialization when Isexpiredone {IsExpireDone}, IS_PASSWORD_EXPIRED_PROCESS: {IS_PASSWORD_EXPIRED_PROCESS}  IS_PASSWORD_EXPIRED_PROCESS_COMPLETED {IS_PASSWORD_EXPIRED_PROCESS_COMPLETED}");
                        try
                        {
                            string expirePassout = null;
                            string domain = string.Empty;
                            if (IS_LOCALACCOUNT)
                            {
                                domain = PInvoke.GetComputerName();
                            }
                            string username = UpdatedUsername;
                            // UnProtect reverses the Protect done before SetExpireValue, with the
                            // same Encoding.Default conversion between text and bytes.
                            factory.NewDefaultCrypto().UnProtect(System.Text.Encoding.Default.GetBytes(UpdatedPassword), out var decBytes);
                            string password = System.Text.Encoding.Default.GetString(decBytes);
                            log.Debug($"GetSerialization: for login , Username {username} defaultDomain {domain}");

                            // The password is protected where the scenario requires it, then
                            // KerbInteractiveUnlockLogonInit packs domain, name and password into
                            // pcpcs's buffer and size.
                            PInvoke.ProtectIfNecessaryAndCopyPassword(password, usageScenario,
                                ref expirePassout);

                            var expireResult = PInvoke.KerbInteractiveUnlockLogonInit(domain, username, expirePassout, usageScenario,
                                ref pcpcs.rgbSerialization, ref pcpcs.cbSerialization);

                            if (expireResult == HRESULT.S_OK)
                            {
                                // Windows also needs the Negotiate package id, so both this call
                                // and the packing must return S_OK for success.
                                expireResult = RetrieveNegotiateAuthPackage(out var authPackage);

                                if (expireResult == HRESULT.S_OK)
                                {
                                    ppszOptionalStatusText = string.Empty;
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                    // The serialization is tagged with this fixed provider CLSID,
                                    // which differs from this class's own Guid attribute.
                                    pcpcs.clsidCredentialProvider = Guid.Parse("CB703FCC-2C30-40C5-A0CA-C4D3FFD37D48");
                                    pcpcs.ulAuthenticationPackage = authPackage;
                                    log.Debug("returning credentials to Windows");
                                    if (!String.IsNullOrEmpty(domain))
                                    {
                                        log.Debug($"Successful login attempt and hr result: {expireResult} for the login user: {username} using domain: {domain}");
                                    }
                                    else
                                    {
                                        log.Debug($"Successful login attempt and hr result: {expireResult} for the login user: {username}");
                                    }
                                    IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;
                                    // Clears the registry hand-off so the next selection and
                                    // submit take the normal path.
                                    SetExpireValue(log, "0", "0");
                                    return HRESULT.S_OK;
                                }
                            }

                            ppszOptionalStatusText = "Failed to pack credentials";
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;

                            log.Debug(ppszOptionalStatusText +
                                            $" and hr result: {expireResult} for the login user: {username} using domain: {domain}");
                            return HRESULT.E_FAIL;
                        }
                        catch (Exception ex)
                        {
                            log.Debug($"GetSerialization: result for login finaly");
                            log.Error($"GetSerialization: result for login finaly: {ex.Message}");
                            IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;

                            // Exceptions in the replay are reported as not finished with
                            // E_NOTIMPL, like the outer catch, after clearing the completed flag.
                            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                            log.Debug("GetSerialization returning not implemented");
                            return HRESULT.E_NOTIMPL;
                        }
                    }
                    log.Debug($"GetSerialization when IS_PASSWORD_EXPIRED_PROCESS: {IS_PASSWORD_EXPIRED_PROCESS}  IS_PASSWORD_EXPIRED_PROCESS_COMPLETED {IS_PASSWORD_EXPIRED_PROCESS_COMPLETED}");
                    // CredUI uses the credential client prompt and every other scenario uses
                    // PromptForLogon. The result becomes CurrentUserObj, the starting point for
                    // later change-password prompts.
                    if (IS_USAGE_SCENARIO_CREDUI)
                    {
                        user = PromptForCredUI(factory);
                    }
                    else
                    {
                        user = PromptForLogon(factory);
                    }
                    CurrentUserObj = user;
                    log.Debug("GetSerialization: set user obj");

                    if (user == null)
                    {
                        log.Debug("User canceled, or operation timed out");
                        IS_PASSWORD_EXPIRED_PROCESS = false;
                        ppszOptionalStatusText = "User canceled authentication";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                        return HRESULT.E_FAIL;
                    }

                    string username1 = user.SessionAccount.GetSettingAsString("useridentity", "username");

                    // Local versus domain is decided again here from configuration, independent of
                    // the ISDomainConnected result.
                    string defaultDomainFromPrompt = GetDefaultDomain(currentConfig).Trim();
                    if (string.IsNullOrEmpty(defaultDomainFromPrompt))
                    {
                        defaultDomainFromPrompt = ".";
                    }
                    byte[] password1 = user.SessionAccount.GetSettingAsBytes("useridentity", "password");
                    // A user object without a name is treated the same as a cancelled prompt.
                    if (String.IsNullOrEmpty(username1))
                    {
                        log.Debug("User canceled, or operation timed out");
                        ppszOptionalStatusText = "User canceled authentication";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                        return HRESULT.E_FAIL;
                    }

                    ICrypto credCrypt = factory.NewDefaultCrypto();
                    // The prompt stores the password encrypted; it is decrypted to text here and
                    // the plain byte buffer is wiped.
                    credCrypt.UnProtect(password1, out var decBytes1);
                    string passwordFromPrompt = System.Text.Encoding.Default.GetString(decBytes1);
                    WipeArray(ref decBytes1);
                    

                    var IsLocalAccount = (defaultDomainFromPrompt == "." || defaultDomainFromPrompt == PInvoke.GetComputerName());
                    if (IsLocalAccount)
                    {
                        log.Debug("domain is local machine - validating account exists, creating if necessary");
                        var LocalAccountHelper = (factory as IFactory2).NewLocalAccountHelper("windows");

                        // Same cleaning as TryChangePassword, so the created account, the cached
                        // file and later changes all use one name.
                        username1 = Regex.Replace(username1, "[^a-zA-Z0-9_]+", "");
                        username1 = username1.Substring(0, Math.Min(19, username1.Length));

                        if (ISConnection)
                        {
                            // create the account if it's not there
                            if (LocalAccountHelper.CreateAccount(username1, passwordFromPrompt) == AcctState.ACCT_OK)
                            {
                                Log.Debug("user account " + username1 + " created");
                                // ACCT_OK from CreateAccount is taken to mean a new account. Any
                                // cached password file for that name is then deleted, so the check
                                // below finds nothing.
                                CleanUpOldUserFiles(username1);
                            }
                            else
                            {
                                Log.Debug("using existing account " + username1);
                            }
                        }

                        try
                        {
                            string oldPwd = "";

                            byte[] oldPassword = GetOldPasswordBytes(username1);
                            if (oldPassword != null && oldPassword.Length > 0)
                            {
                                credCrypt.UnProtect(oldPassword, out var decBytes2);
                                if (decBytes2 != null && decBytes2.Length > 0)
                                {
                                    oldPwd = System.Text.Encoding.Default.GetString(decBytes2);

                                }
                                WipeArray(ref decBytes2);
                                
                                log.Debug("using existing account old password in string old password  ... new password ...");
                                // When a cached password exists and differs from the one typed,
                                // the local account's password is changed to the typed one. This
                                // happens only online; offline the account is left as it is.
                                if (!passwordFromPrompt.Equals(oldPwd))
                                {
                                    if (ISConnection)
                                    {
                                        LocalAccountHelper.Changepassword(username1, oldPwd, passwordFromPrompt);
                                    }
                                }
                            }
                            
                            // Offline the password is cached only once LogonUser accepts it (below).
                            if (ISConnection)
                            {
                                CacheLocalPassword(username1, passwordFromPrompt, credCrypt);
                            }

                            // The cleaned name is kept for later change-password runs and for
                            // offline domain logons.
                            LOCAL_USERNAME = username1;
                        }
                        catch (Exception ex)
                        {
                           Log.Debug($"Error while decrypting password:\n{ex.Message}\n{ex.InnerException}");
                        }

                        // Local accounts are packed with the computer name as their domain.
                        defaultDomainFromPrompt = PInvoke.GetComputerName();
                        Log.Debug("domain is now " + defaultDomainFromPrompt);
                    }
                    else
                    {
                        // Domain accounts are packed with an empty domain. Online they use the
                        // Kerberos name; offline they use the LOCAL_USERNAME from an earlier logon
                        // in this process.
                        if (!ISConnection)
                        {
                            username1 = LOCAL_USERNAME;

                        }
                        else
                        {
                            username1 = user.KerberosName;
                        }
                        defaultDomainFromPrompt = string.Empty;
                    }

                    try
                    {
                        // The last user name is written encrypted. A failure here is only logged
                        // and does not stop the logon.
                        credCrypt.Protect(System.Text.Encoding.Default.GetBytes(username1), out var encrypted);
                        
                        WriteLastUserName(System.Text.Encoding.Default.GetString(encrypted));
                    }
                    catch (Exception ex)
                    {
                        log.Debug("failure writing last username to portal file: " + ex.ToString());
                    }


                    // write out the auth token and write the portal file
                    // before sending credentials to windows
                    try
                    {
                        string token = user.SessionAccount.GetSettingAsString("useridentity", "token");
                        if (!String.IsNullOrEmpty(token))
                        {
                            // The URL is the configured base URL followed by /tokenLogin?token=
                            // and the token, encrypted before WritePortal stores it under the
                            // user's name.
                            string url = RapidIdentityAPI.APISecurity.GetBaseURL(currentConfig);
                            url = url + "/tokenLogin?token=" + token;
                            credCrypt.Protect(System.Text.Encoding.Default.GetBytes(url), out var urlencrypted);
                            WritePortal(username1, System.Text.Encoding.Default.GetString(urlencrypted));
                            SaveCreds(passwordFromPrompt, credCrypt);
                        }
                        else
                        {
                            log.Debug("save creds in credentional provider in disconnected mode.");
                            SaveCreds(passwordFromPrompt, credCrypt);
                            Log.Debug("failure getting authtoken from server.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"failure writing authtoken: {ex}");
                    }

                    try
                    {
                        if (ISConnection)
                        {
                            // Task.Run runs the async save on the thread pool and GetResult waits
                            // for it. SaveUserCacheMapping already turns errors into false.
                            var cachingUserResult = Task.Run(() => SaveUserCacheMapping(user)).GetAwaiter().GetResult();
                            if (cachingUserResult)
                            {
                                Log.Debug("Saved user data to cache successfully");
                            }
                            else
                            {
                                Log.Debug("Failure in saving user data to cache");
                            }
                        }
                        else
                        {
                            if (IsLocalAccount)
                            {
                                IntPtr userToken = IntPtr.Zero;
                                // Offline local logons are checked with a network-type LogonUser.
                                // Only an accepted password is cached; a rejected one blanks the
                                // name and password that get packed.
                                var isAuthenticated = PInvoke.LogonUser(username1, defaultDomainFromPrompt, passwordFromPrompt, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out userToken);

                                if (isAuthenticated)
                                {
                                    CacheLocalPassword(username1, passwordFromPrompt, credCrypt);
                                    if (userToken != IntPtr.Zero)
                                    {
                                        PInvoke.CloseHandle(userToken);
                                    }
                                }
                                else
                                {
                                    username1 = string.Empty;
                                    passwordFromPrompt = string.Empty;
                                }
                            }
                            else
                            {
                                // Offline domain logons pack DISCONNECTED_ACCOUNT_USERNAME and
                                // DEFAULT_DOMAIN in place of the typed identity, while still using
                                // the typed password.
                                username1 = DISCONNECTED_ACCOUNT_USERNAME;
                                defaultDomainFromPrompt = DEFAULT_DOMAIN;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Failure caching or verifying user details for disconnected access");
                        log.Error($"Failure caching user details: {ex.Message}");
                    }

                    try
                    {
                        // Starts the DataWriter service if it is stopped. TryRestartWinService
                        // logs its own failures, and this catch covers anything that escapes it.
                        TryRestartWinService("DataWriter");
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message);
                        log.Trace(ex.StackTrace);
                    }

                    // The typed password becomes LOCAL_PWD_OLD, the old password for a later local
                    // change in this process.
                    LOCAL_PWD_OLD = passwordFromPrompt;


                    if (IS_USAGE_SCENARIO_CREDUI)
                    {
                        // In CredUI, a user who holds neither listed role gets an empty password
                        // packed into the returned credential.
                        List<string> roleForReset = new List<string>() { "net.evvebex.admin", "net.evvebex.tenantAdmin" };
                        var intersection = user.RoleIds.Intersect(roleForReset);
                        
                        if (intersection.Count() == 0)
                        {
                            log.Debug($"User does not have required permissions for the operation");
                            passwordFromPrompt = string.Empty;
                        }
                    }

                    string passout = null;
                    PInvoke.ProtectIfNecessaryAndCopyPassword(passwordFromPrompt, usageScenario,
                        ref passout);
                    // Packing and the package lookup mirror the replay path. Any non-S_OK status
                    // falls through to the error return below.
                    var ntsResult = PInvoke.KerbInteractiveUnlockLogonInit(defaultDomainFromPrompt, username1, passout, usageScenario,
                        ref pcpcs.rgbSerialization, ref pcpcs.cbSerialization);

                    if (ntsResult == HRESULT.S_OK)
                    {
                        ntsResult = RetrieveNegotiateAuthPackage(out var authPackage);

                        if (ntsResult == HRESULT.S_OK)
                        {
                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                            pcpcs.clsidCredentialProvider = Guid.Parse("CB703FCC-2C30-40C5-A0CA-C4D3FFD37D48");
                            pcpcs.ulAuthenticationPackage = authPackage;
                            log.Debug("returning credentials to Windows");
                            if (!String.IsNullOrEmpty(defaultDomainFromPrompt))
                            {
                                log.Debug($"Successful login attempt and hr result: {ntsResult} for the login user: {username1} using domain: {defaultDomainFromPrompt}");
                            }
                            else
                            {
                                log.Debug($"Successful login attempt and hr result: {ntsResult} for the login user: {username1}");
                            }
                            return HRESULT.S_OK;
                        }
                    }

                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;

                    Log.Debug(ppszOptionalStatusText +
                                    $" and hr result: {ntsResult} for the login user: {username1} using domain: {defaultDomainFromPrompt}");
                    return HRESULT.E_FAIL;
                }
            }
            catch (Exception ex)
            {
                log.Debug($"failure in GetSerialization: {ex}");
            }

            // Reached only after an exception escaped the branches above. All outs are reset so
            // LogonUI receives a consistent not-finished response.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            log.Debug("GetSerialization returning not implemented");
            return HRESULT.E_NOTIMPL;
        }


        /// <summary>
        /// Windows reports the logon outcome here. A must-change or expired status turns on
        /// IS_PASSWORD_EXPIRED_PROCESS when the network is up and the account is local or its
        /// domain was reachable, so the next selection auto-submits into the change flow. The
        /// message shows only when a user is held. Without connectivity two fields are hidden and
        /// an error text shown. Other failures fire CredentialsChanged.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();
            
            IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
            ISettings currentConfig = factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();
            log.Debug($"Reportresult start when Password expire value is :{IS_PASSWORD_EXPIRED_PROCESS}");
            log.Debug($"Reportresult ntsStatus : {ntsStatus} and ntsSubstatus {ntsSubstatus}");
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            string IsExpireDone, Username, Password;
            // Username and Password here are locals that hide the public field of the same name;
            // the registry values are read for logging only.
            GetExpireValue(log, out IsExpireDone, out Username, out Password);

            log.Debug($"Reportresult: isexpiredone: {IsExpireDone}");
            log.Debug($"Reportresult: ISNetworkConnection : {ISConnection} , IS_LOCALACCOUNT : {IS_LOCALACCOUNT} , IS_DOMAIN_CONNECTED {IS_DOMAIN_CONNECTED} and Utilities.IS_LAST_PASSWORD_CHANGE_SUCCESSFUL {IS_LAST_PASSWORD_CHANGE_SUCCESSFUL}");

            // Matches either a direct must-change status, or an account restriction whose
            // substatus is password expired.
            if (ntsStatus == STATUS_PASSWORD_MUST_CHANGE || (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_PASSWORD_EXPIRED))
            {
                if (ISConnection)
                {
                    // The condition reduces to IS_LOCALACCOUNT || IS_DOMAIN_CONNECTED, using the
                    // flags GetSerialization refreshed.
                    if (IS_LOCALACCOUNT || (IS_DOMAIN_CONNECTED && !IS_LOCALACCOUNT))
                    {
                        IS_PASSWORD_EXPIRED_PROCESS = true;
                        log.Debug($"Reportresult when Password expire value is :{IS_PASSWORD_EXPIRED_PROCESS} and usagescnerio {usageScenario}");
                        if (user != null)
                        {
                            if (IS_PASSWORD_EXPIRED_PROCESS)
                            {
                               
                                string message = "Your password has expired and must be changed.";
                                ppszOptionalStatusText = message;
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                                
                                return HRESULT.S_OK;
                                
                            }
                             log.Debug("Reportresult: end ");
                        }
                        return HRESULT.S_OK;
                        
                    }
                   

                }
                log.Debug($"Reportresult: when password expire but no connection with DC/network");
                // Hiding the submit button and description leaves the user only LogonUI's cancel
                // to leave this state, as the status text says.
                credentialProviderCredentialEvents.SetFieldState(this, FIELD_ID_SUBMIT_BUTTON, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                credentialProviderCredentialEvents.SetFieldState(this, FIELD_ID_DESCRIPTION, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                ppszOptionalStatusText = "The password for this account has expired, click on cancel button to exit this process.";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return 1;


            }

            // A nonzero status or substatus counts as failure. The provider is then asked to
            // re-enumerate credentials when its events sink is set.
            if (ntsStatus != HRESULT.S_OK || ntsSubstatus != HRESULT.S_OK)
            {
                log.Debug($"Reportresult: when having error ");
                if (ourCPInstance.CredentialProviderEvents != null)
                {
                    ourCPInstance.CredentialProviderEvents.CredentialsChanged(
                        ourCPInstance.CredentialProviderEventsAdviseContext);

                    log.Debug($"Reportresult : CredentialProviderEvents Not null");
                }

                else
                {
                    log.Debug($"Reportresult : CredentialProviderEvents  null");
                }

                ppszOptionalStatusText = string.Empty;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return 1;
            }

            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return HRESULT.E_NOTIMPL;
        }
        #endregion

        #region Logon32/LsaLogon Package Retrieval

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the Negotiate package id into authPackage,
        /// then deregisters the handle. The returned value is the lookup's status; the connect
        /// status is only logged. Callers compare the result with S_OK, which is zero.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            uint ntsStatus = PInvoke.LsaConnectUntrusted(out IntPtr lsaHandle);

            Log.Debug($"RetrieveNegotiateAuthPackage ntsStatus 1 : {ntsStatus} lsaHandle {lsaHandle}");

            // The using block disposes the string wrapper right after the lookup, before the LSA
            // handle is released.
            using (var name = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                ntsStatus =
                    PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref name._string, out authPackage);
                Log.Debug($"RetrieveNegotiateAuthPackage ntsStatus 2 : {ntsStatus} lsaHandle {lsaHandle} ref name._string {name._string} authPackage {authPackage}");
            }

            PInvoke.LsaDeregisterLogonProcess(lsaHandle);

            Log.Debug($"RetrieveNegotiateAuthPackage ntsStatus 3 : {(int) ntsStatus}");

            return (int) ntsStatus;
        }

        #endregion

        /// <summary>
        /// Builds a predicate that matches a descriptor by exact id and by one of the allowed
        /// types. A getter called with a valid id for a field of another type finds nothing. For
        /// example, id 3 with CPFT_SUBMIT_BUTTON matches, but id 3 with CPFT_TILE_IMAGE does not.
        /// </summary>
        private Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> FieldSearchFunctionGenerator(uint dwFieldID,
            _CREDENTIAL_PROVIDER_FIELD_TYPE[] allowedFieldTypes)
        {
            return x => x.dwFieldID == dwFieldID && allowedFieldTypes.Contains(x.cpft);
        }

        /// <summary>
        /// Callback for the authentication client. It stores the LogonUI parent handle from Advise
        /// under state/parentwindowhandle, and the value is 0 before Advise has run.
        /// </summary>
        public void GetCurrentState(ISettings state)
        {
            Log.Debug(@"API called Get current state");
            Log.Debug($"Parent handle is: {_handle}");
            state.SetSettingAsInt32("state", "parentwindowhandle", _handle);
        }

        /// <summary>
        /// State-change notifications from the client are accepted and ignored.
        /// </summary>
        public void NotifyStateChange(ISettings state)
        {
        }
    }
}
