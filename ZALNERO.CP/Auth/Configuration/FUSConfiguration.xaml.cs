/*
 * Shows a modal WPF dialog that reads four DWORD settings from HKEY_LOCAL_MACHINE into paired
 * enable/disable properties. The user confirms the choices, which are then written back before
 * PInvoke.ForceRestart is called. Initialize must run before AuthenticateUser, which reads the
 * parent window handle from the callback state and disables that window while the dialog is open.
 * The constructor takes the view model from DataContext before SetRadioButtonBasedOnRegistry makes
 * the window its own DataContext. As a result, bindings target this window's properties while
 * _viewModel still carries the handles, user and result.
 */
using Microsoft.Win32;
using ZALNERO.CredentialProvider;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Windows;

namespace ZALNERO.Auth.Configuration.CP
{
    public partial class FUSConfiguration : Window, IAuthPlugin
    {
        /// <summary>
        /// Holds the DataContext from before the constructor replaces it; every later view-model
        /// cast goes through this field.
        /// </summary>
        private IVMUser _viewModel;

        private ILog log;

        /// <summary>
        /// Stored by Initialize and handed to the view model in AuthenticateUser.
        /// </summary>
        private ISettings _settings;

        /// <summary>
        /// Stored by Initialize; AuthenticateUser calls GetCurrentState on it, so Initialize must
        /// come first.
        /// </summary>
        private ICallback _callback;

        /// <summary>
        /// This value and dontdisplaylastusername both sit under registryPath, where a nonzero
        /// DWORD means the Enable option.
        /// </summary>
        private const string registryKey = "HideFastUserSwitching";
        private const string registryKeyILogon = "dontdisplaylastusername";
        private const string registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        /// <summary>
        /// Read and written under both provider paths with the opposite sense: 0 means the Enable
        /// option and 1 the Disable option.
        /// </summary>
        private const string CPregistryKey = "Disabled";
        private const string CPregistryPathWAC = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{CB703FCC-2C30-40C5-A0CA-C4D3FFD37D48}";
        private const string CPregistryPathMS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{60b78e88-ead8-445c-9cfd-0b87f74ea6cd}";

        /// <summary>
        /// Each Enable/Disable pair mirrors one radio group. Loading from the registry always sets
        /// exactly one of a pair, and SubmitButton_click treats both false as no selection.
        /// </summary>
        public bool IsEnableSelected { get; set; }
        public bool IsDisableSelected { get; set; }
        public bool IsMSCPEnableSelected { get; set; }
        public bool IsMSCPDisableSelected { get; set; }
        public bool IsWACCPEnableSelected { get; set; }
        public bool IsWACCPDisableSelected { get; set; }
        public bool IsILogonEnableSelected { get; set; }
        public bool IsILogonDisableSelected { get; set; }

        public FUSConfiguration()
        {
            ILog logger = new Factory().NewLogInstance();

            logger.Debug("FUSConfiguration: Initializing component");
            this.InitializeComponent();

            logger.Debug("FUSConfiguration: Capture EntryComplete Event");
            // DataContext is read here, after InitializeComponent and before
            // SetRadioButtonBasedOnRegistry replaces it with this window. Reading it any later
            // would not return the view model.
            this._viewModel = this.DataContext as IVMUser;

            SetRadioButtonBasedOnRegistry();

            // Closing on EntryComplete ends the ShowDialog call in AuthenticateUser.
            logger.Debug("FUSConfiguration: Capture EntryComplete Event");
            (this._viewModel as IVMUserEvent).EntryComplete += new EventHandler(this.AuthenticationComplete);
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Needs Initialize to have stored the callback and settings. A parent handle of 0 means
        /// none was found, so no window is disabled or re-enabled, and the view model gets 0 for
        /// both handles.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            Factory factory = new Factory();
            ILog log = factory.NewLogInstance();

            log.Debug("FUSConfiguration: get new empty settings");
            ISettings settings = ((IFactory)factory).NewConfiguration();

            log.Debug("FUSConfiguration: get the current state via callback");
            // The callback fills the empty settings; the parent handle is read only when both the
            // state section and its parentwindowhandle entry exist.
            this._callback.GetCurrentState(settings);

            int parentWindowHandle = 0;
            if (settings.SectionExists("state") && settings.SettingExists("state", "parentwindowhandle"))
            {
                log.Debug("FUSConfiguration: have state settings - retrieve handle to parent window");
                parentWindowHandle = settings.GetSettingAsInt32("state", "parentwindowhandle");
                log.Debug($"handle: {parentWindowHandle}");
            }

            int wndHandle = 0;
            if (parentWindowHandle != 0)
            {
                // EnsureHandle creates the native window before ShowDialog, so the view model
                // receives a real handle for its z-order work.
                IntPtr ptr = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                wndHandle = (int)ptr;

                log.Debug($"FUSConfiguration: ensure handle: {ptr}");
                log.Debug($"FUSConfiguration: Our dialog {ptr} disabling Windows LoginUI {parentWindowHandle} window");
                // Disabling the parent keeps input off it while the dialog is open; the finally
                // block re-enables it on every exit path, exceptions included.
                WinAPI.EnableWindow((IntPtr)parentWindowHandle, enable: false);
            }

            this._viewModel.User = user;
            // Any exception while handing state to the view model or while the dialog runs is
            // logged, and the method returns 1 instead of the view model's result.
            try
            {
                (this._viewModel as ConfigurationViewModelBase).UIWindowHandle = wndHandle;
                (this._viewModel as ConfigurationViewModelBase).LogonUIWindowHandle = parentWindowHandle;
                (this._viewModel as FUSConfigurationViewModel).UIWindow = this;
                (this._viewModel as ConfigurationViewModelBase).ApplyPluginSettings(this._settings, this._callback);
                // Blocks until the window closes, for example through EntryComplete.
                this.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Error("failed to initialize FUSConfiguration with error: " + ex.ToString());
                return 1;
            }
            finally
            {
                if (parentWindowHandle != 0)
                {
                    log.Debug($"Our dialog enabling Windows LoginUI {parentWindowHandle} window");
                    WinAPI.EnableWindow((IntPtr)parentWindowHandle, enable: true);
                }
            }
            // SubmitButton_click sets Failed when a group has no selection, and registry_set sets
            // Succeeded after writing.
            return (this._viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        /// <summary>
        /// Maps each registry value to a radio pair and the matching view-model flag. For
        /// HideFastUserSwitching and dontdisplaylastusername, a nonzero DWORD selects Enable; zero,
        /// a missing or non-DWORD value, or a missing key selects Disable. For the provider keys,
        /// Disabled = 0 or a missing or non-DWORD value selects Enable, any other DWORD selects
        /// Disable, and a missing key selects Disable. Example: Disabled = 1 under CPregistryPathMS
        /// gives IsMSCPDisableSelected = true and IsMSCPEnable = false.
        /// </summary>
        private void SetRadioButtonBasedOnRegistry()
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (registryKey == null)
                {
                    IsEnableSelected = false;
                    IsDisableSelected = true;
                    (this._viewModel as ConfigurationViewModelBase).IsFUSEnable = false;
                }
                else
                {
                    object objectValue = registryKey.GetValue("HideFastUserSwitching");

                    // The is int test rejects strings and other value kinds, so only DWORD data is
                    // honoured; anything else falls to the default branch.
                    if (objectValue != null && objectValue is int)
                    {
                        if ((int)objectValue == 0)
                        {
                            IsEnableSelected = false;
                            IsDisableSelected = true;
                            (this._viewModel as ConfigurationViewModelBase).IsFUSEnable = false;
                        }
                        else
                        {
                            IsEnableSelected = true;
                            IsDisableSelected = false;
                            (this._viewModel as ConfigurationViewModelBase).IsFUSEnable = true;
                        }
                    }
                    else
                    {
                        IsEnableSelected = false;
                        IsDisableSelected = true;
                        (this._viewModel as ConfigurationViewModelBase).IsFUSEnable = false;
                    }
                }
            }

            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CPregistryPathMS))
            {
                if (registryKey == null)
                {
                    IsMSCPEnableSelected = false;
                    IsMSCPDisableSelected = true;
                    (this._viewModel as ConfigurationViewModelBase).IsMSCPEnable = false;
                }
                else
                {
                    object objectValue = registryKey.GetValue(CPregistryKey);

                    if (objectValue != null && objectValue is int)
                    {
                        if ((int)objectValue == 0)
                        {
                            IsMSCPEnableSelected = true;
                            IsMSCPDisableSelected = false;
                            (this._viewModel as ConfigurationViewModelBase).IsMSCPEnable = true;
                        }
                        else
                        {
                            IsMSCPEnableSelected = false;
                            IsMSCPDisableSelected = true;
                            (this._viewModel as ConfigurationViewModelBase).IsMSCPEnable = false;
                        }
                    }
                    else
                    {
                        // A provider key that exists but has no usable Disabled value counts as
                        // enabled.
                        IsMSCPEnableSelected = true;
                        IsMSCPDisableSelected = false;
                        (this._viewModel as ConfigurationViewModelBase).IsMSCPEnable = true;
                    }
                }
            }

            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CPregistryPathWAC))
            {
                if (registryKey == null)
                {
                    IsWACCPEnableSelected = false;
                    IsWACCPDisableSelected = true;
                    (this._viewModel as ConfigurationViewModelBase).IsWACCPEnable = false;
                }
                else
                {
                    object objectValue = registryKey.GetValue(CPregistryKey);

                    if (objectValue != null && objectValue is int)
                    {
                        if ((int)objectValue == 0)
                        {
                            IsWACCPEnableSelected = true;
                            IsWACCPDisableSelected = false;
                            (this._viewModel as ConfigurationViewModelBase).IsWACCPEnable = true;
                        }
                        else
                        {
                            IsWACCPEnableSelected = false;
                            IsWACCPDisableSelected = true;
                            (this._viewModel as ConfigurationViewModelBase).IsWACCPEnable = false;
                        }
                    }
                    else
                    {
                        IsWACCPEnableSelected = true;
                        IsWACCPDisableSelected = false;
                        (this._viewModel as ConfigurationViewModelBase).IsWACCPEnable = true;
                    }
                }
            }

            // Opens registryPath a second time, this time for dontdisplaylastusername.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (registryKey == null)
                {
                    IsILogonEnableSelected = false;
                    IsILogonDisableSelected = true;
                    (this._viewModel as ConfigurationViewModelBase).IsILogonEnable = false;
                }
                else
                {
                    object objectValue = registryKey.GetValue(registryKeyILogon);

                    if (objectValue != null && objectValue is int)
                    {
                        if ((int)objectValue == 0)
                        {
                            IsILogonEnableSelected = false;
                            IsILogonDisableSelected = true;
                            (this._viewModel as ConfigurationViewModelBase).IsILogonEnable = false;
                        }
                        else
                        {
                            IsILogonEnableSelected = true;
                            IsILogonDisableSelected = false;
                            (this._viewModel as ConfigurationViewModelBase).IsILogonEnable = true;
                        }
                    }
                    else
                    {
                        IsILogonEnableSelected = false;
                        IsILogonDisableSelected = true;
                        (this._viewModel as ConfigurationViewModelBase).IsILogonEnable = false;
                    }
                }
            }

            // These are plain auto-properties that raise no change notifications. Setting
            // DataContext only after filling them makes the bindings read the loaded values.
            this.DataContext = this;
        }

        /// <summary>
        /// Writes the inverse of the read mapping. Enable writes 1 for HideFastUserSwitching and
        /// dontdisplaylastusername but 0 for Disabled. A pair with neither option selected leaves
        /// its value unchanged. The method ends by setting the result to Succeeded.
        /// </summary>
        private void registry_set()
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath, writable: true))
            {
                if (IsEnableSelected)
                {
                    registryKey.SetValue("HideFastUserSwitching", 1, RegistryValueKind.DWord);
                }
                else if (IsDisableSelected)
                {
                    registryKey.SetValue("HideFastUserSwitching", 0, RegistryValueKind.DWord);
                }
            }

            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath, writable: true))
            {
                if (IsILogonEnableSelected)
                {
                    registryKey.SetValue("dontdisplaylastusername", 1, RegistryValueKind.DWord);
                }
                else if (IsILogonDisableSelected)
                {
                    registryKey.SetValue("dontdisplaylastusername", 0, RegistryValueKind.DWord);
                }
            }

            // The null-conditional calls skip a provider key that does not exist instead of
            // creating it.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CPregistryPathMS, writable: true))
            {
                if (IsMSCPEnableSelected)
                {
                    registryKey?.SetValue("Disabled", 0, RegistryValueKind.DWord);
                }
                else if (IsMSCPDisableSelected)
                {
                    registryKey?.SetValue("Disabled", 1, RegistryValueKind.DWord);
                }
            }

            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CPregistryPathWAC, writable: true))
            {
                if (IsWACCPEnableSelected)
                {
                    registryKey?.SetValue("Disabled", 0, RegistryValueKind.DWord);
                }
                else if (IsWACCPDisableSelected)
                {
                    registryKey?.SetValue("Disabled", 1, RegistryValueKind.DWord);
                }
            }

            (this._viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
        }

        /// <summary>
        /// Builds one summary line per group. A group with neither option selected sets the result
        /// to Failed, but the confirmation box still appears, and choosing OK then runs
        /// registry_set, which sets Succeeded.
        /// </summary>
        private void SubmitButton_click(object sender, EventArgs e)
        {
            string messageFUS = string.Empty;
            string messageMSCP = string.Empty;
            string messageWACCP = string.Empty;
            string messageILogon = string.Empty;

            if (IsEnableSelected)
            {
                messageFUS = "Hide Fast User Switching: Enabled";
            }
            else if (IsDisableSelected)
            {
                messageFUS = "Hide Fast User Switching: Disabled.";
            }
            else
            {
                messageFUS = "No option is selected for FUS setting.";
                (this._viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }

            if (IsMSCPEnableSelected)
            {
                messageMSCP = "Password Provider Filter: Enabled.";
            }
            else if (IsMSCPDisableSelected)
            {
                messageMSCP = "Password Provider Filter: Disabled.";
            }
            else
            {
                messageMSCP = "No option is selected for Password Provider Filter.";
                (this._viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }

            if (IsWACCPEnableSelected)
            {
                messageWACCP = "WAC Provider Filter: Enabled.";
            }
            else if (IsWACCPDisableSelected)
            {
                messageWACCP = "WAC Provider Filter: Disabled.";
            }
            else
            {
                messageWACCP = "No option is selected for WAC Provider Filter.";
                (this._viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }

            if (IsILogonEnableSelected)
            {
                messageILogon = "Don't Display Last Username: Enabled.";
            }
            else if (IsILogonDisableSelected)
            {
                messageILogon = "Don't Display Last Username: Disabled.";
            }
            else
            {
                messageILogon = "No option is selected for Interactive Logon.";
                (this._viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }

            // Lines appear in the order FUS, last username, MS provider, WAC provider; Cancel
            // leaves the registry untouched and the dialog open.
            if (MessageBox.Show("\n" + messageFUS + "\n\n"  + messageILogon + "\n\n" + messageMSCP + "\n\n" + messageWACCP, "", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                // Values are written first, then the view model's OK handling runs, and
                // ForceRestart is called last.
                this.registry_set();
                (this._viewModel as ConfigurationViewModelBase).OnOKButtonClick();

                PInvoke.ForceRestart();
            }
        }

        /// <summary>
        /// Enrollment is not offered here; every call throws.
        /// </summary>
        public int EnrollUser(IUser user)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only stores the arguments and reports 0; nothing is checked.
        /// </summary>
        public int Initialize(ISettings settings, ICallback callback)
        {
            this._settings = settings;
            this._callback = callback;
            return 0;
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void UnInitialize()
        {
        }
    }
}
