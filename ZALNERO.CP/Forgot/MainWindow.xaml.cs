/*
 * Runs a logon-time "forgot my account" flow as an authentication plugin window. Initialize stores
 * the settings and callback, and AuthenticateUser then gives the user to the view model and calls
 * ShowForgotDialog. ShowForgotDialog reads the parent logon window handle from the callback state
 * and disables that window while it runs. It hands this window's controls to the view model and
 * dispatches on the view model's AuthType to a handler. Most handlers run a verification step, a
 * user agreement and NextStep, then show this window modally for the password update;
 * DialogComplete ends that modal loop with success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FontAwesome.WPF;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Forgot.CP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        /// <summary>
        /// Set only by Initialize, and dereferenced in ShowForgotDialog, so Initialize must run
        /// before AuthenticateUser.
        /// </summary>
        private ICallback _callback;
        /// <summary>
        /// Handed to the view model's ApplyPluginSettings on each AuthenticateUser call.
        /// </summary>
        protected ISettings _pluginSettings;
        /// <summary>
        /// Taken from the XAML DataContext. The code casts it with "as" to IVMUserEvent,
        /// IVMSetUserAuthPolicies, ForgotViewModelBase and ForgotViewModel, so the object must be
        /// all of these or the member accesses throw NullReferenceException.
        /// </summary>
        private IVMUser _viewModel;
        private ILog log;

        public MainWindow()
        {
            IFactory factory = new RapidIdentityAPI.Factory();
            log = factory.NewLogInstance();
            // The logger is created before InitializeComponent so that XAML loading can be traced.
            log.Debug("Forgot My Account: Initializing component");
            InitializeComponent();


            log.Debug("Forgot My Account: setting view model");
            // DataContext is only populated by InitializeComponent, so this read and the
            // EntryComplete subscription must come after it.
            _viewModel = DataContext as IVMUser;
            ((_viewModel as IVMUserEvent)).EntryComplete += DialogComplete;
        }

        /// <summary>
        /// Raised by the view model's EntryComplete event. Setting DialogResult to true closes the
        /// window and makes the pending ShowDialog call in a handler return true, which that
        /// handler maps to WVCDialogResult.OK. WPF allows this assignment only while the window is
        /// shown through ShowDialog.
        /// </summary>
        private void DialogComplete(object sender, EventArgs e)
        {
            log.Debug("Forgot My Account: dialog complete");
            (_viewModel as ForgotViewModel).StopInactivityTimer();
            DialogResult = true;
            Close();
        }

        private WVCDialogResult ShowForgotDialog()
        {
            IFactory factory = new RapidIdentityAPI.Factory();
            // This local logger hides the field of the same name inside this method.
            ILog log = factory.NewLogInstance();

            log.Debug("Forgot My Account: get new empty settings");
            // Starts as an empty configuration that GetCurrentState fills from the host.
            Interfaces.ISettings state = factory.NewConfiguration(null);

            log.Debug("Forgot My Account: get the current state via callback");
            _callback.GetCurrentState(state);

            // Zero means no logon window is known, which skips both disabling it here and
            // re-enabling it in the outer finally.
            int hwndCurrentLogonUI = 0;
            // Determine if we have the handle to the Windows LogonUI so we can disable its window
            // disable the others windows under active desktop so that we will have modal effect
            if (state.SectionExists("state") && state.SettingExists("state", "parentwindowhandle"))
            {
                log.Debug("Forgot My Account: have state settings - retrieve handle to parent window");
                // For example, a stored value of 0x1A2B is read as 6699 and later wrapped back
                // into an IntPtr for EnableWindow.
                hwndCurrentLogonUI = state.GetSettingAsInt32("state", "parentwindowhandle");
                log.Debug(string.Format("handle: {0}", hwndCurrentLogonUI));
            }

            int hwndOurWindow = 0;
            if (hwndCurrentLogonUI != 0)
            {
                // Get our window's handle we want to ensure ours has been created
                WindowInteropHelper helper = new WindowInteropHelper(this);
                // EnsureHandle creates the native window before the window is shown, so the view
                // model can receive a real handle ahead of ShowDialog.
                hwndOurWindow = (int)helper.EnsureHandle();
                log.Debug(string.Format("Forgot My Account: ensure handle: {0}", hwndOurWindow));
                log.Debug(string.Format("Forgot My Account: Our dialog {0} disabling Windows LoginUI {1} window", hwndOurWindow, hwndCurrentLogonUI));
                // Disabling the logon window gives this window a modal effect over it. The outer
                // finally re-enables it on every exit path.
                WinAPI.EnableWindow(new IntPtr(hwndCurrentLogonUI), false);
            }

            // The outer try has no catch. An exception thrown before the inner try, such as from
            // Enum.Parse below, still re-enables the logon window and then propagates to
            // AuthenticateUser, which returns 1.
            try
            {
                (_viewModel as ForgotViewModelBase).UIWindowHandle = hwndOurWindow;
                (_viewModel as ForgotViewModelBase).LogonUIWindowHandle = hwndCurrentLogonUI;

                (_viewModel as ForgotViewModel).UIWindow = this;
                (_viewModel as ForgotViewModel).UIStackPanel = splMain;
                (_viewModel as ForgotViewModel).NextButton = btnNext;
                (_viewModel as ForgotViewModel).Resources = this.Resources;
                (_viewModel as ForgotViewModel).DisplayPlatform = "CP";
                log.Debug("Forgot My Account: Display Forgot dialog");

                // The direct-update path applies only when the session account setting
                // useridentity/ispasswordpolicyrecover is true and the user is in a password
                // change.
                bool isDirectPasswordUpdate = (_viewModel as ForgotViewModel).User.SessionAccount.GetSettingAsBool("useridentity", "ispasswordpolicyrecover");

                if ((_viewModel as ForgotViewModel).User.IsPasswordChange == true && isDirectPasswordUpdate)
                {
                    log.Debug("Forgot My Account: in direct password update block");
                    string authtype = (_viewModel as ForgotViewModel).User.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype");
                    // Enum.Parse is case-sensitive and throws ArgumentException on a name that is
                    // not an AuthenticationType member. That exception falls outside the inner
                    // catch.
                    AuthenticationType type = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), authtype);
                    log.Debug("Forgot My Account: in direct password update block Authtype " + authtype);
                   (_viewModel as ForgotViewModel).MFA_Authtype = type;
                }
        
                try
                {
                    try
                    {

                        // Each case returns, so this switch is the method's only normal exit. Any
                        // AuthType without a case returns Cancel.
                        switch ((_viewModel as ForgotViewModelBase).AuthType)
                        {
                            case AuthenticationType.mfa_policy:
                                return HandleMFA();
                            case AuthenticationType.portalchallenge:
                                return HandlePortalChallengeDialog();

                            case AuthenticationType.sms:
                                return HandleSMSDialog();

                            case AuthenticationType.email:
                                return HandleEmailDialog();

                            case AuthenticationType.pictograph:
                                return HandlePictographDialog();

                            case AuthenticationType.pingme:
                                return HandlePingmeDialog();
                            case AuthenticationType.totp:
                                return HandleTotpDialog();
                            case AuthenticationType.duo:
                                return HandleDuoDialog();
                            case AuthenticationType.fail:
                                return HandleFail();
                            case AuthenticationType.resetpassword:
                                return HandleResetDialog();
                            default:
                                // The inner finally stops the inactivity timer after any handler
                                // returns or throws.
                                return WVCDialogResult.Cancel;
                        }
                    }
                    finally
                    {
                        (_viewModel as ForgotViewModel).StopInactivityTimer();
                    }
                }
                catch (Exception ex)
                {
                    // Handler exceptions end here as Cancel, so AuthenticateUser sees a non-OK
                    // result rather than an exception.
                    log.Error("Failed showing Forgot dialog with error " + ex.ToString() + " - trace: " + ex.StackTrace);
                    (_viewModel as ForgotViewModel).StopInactivityTimer();
                    return WVCDialogResult.Cancel;
                }
            }
            finally
            {
                // Runs after every return above, including the early Cancel results, so the logon
                // window is never left disabled by this method.
                if (hwndCurrentLogonUI != 0)
                {
                    log.Debug(string.Format("Our dialog enabling Windows LoginUI {0} window", hwndCurrentLogonUI));
                    WinAPI.EnableWindow(new IntPtr(hwndCurrentLogonUI), true);
                }
            }
        }

        /// <summary>
        /// Closing without setting DialogResult makes the handler's ShowDialog return false, which
        /// maps to Cancel.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // When NextStep fails and isErrorDetail is set, the window stays open and the flag is
            // cleared so that the next failure closes the window. Without the flag, the window
            // closes and the flow ends as Cancel.
            if (!(_viewModel as ForgotViewModel).NextStep(btnNext))
            {
                if((_viewModel as ForgotViewModel).isErrorDetail == false)
                {
                    Close();
                    return;
                }
                else
                {
                    (_viewModel as ForgotViewModel).isErrorDetail = false;
                }
            }
        }

        /// <summary>
        /// Called immediately after construction of the plugin.
        /// </summary>
        /// <param name="settings">IResourceSettings of your plugin.</param>
        /// <param name="callback">Callback to Identity.</param>
        /// <returns>int 0 = successful, non-zero = some error condition.</returns>
        public int Initialize(ISettings settings, ICallback callback)
        {
            // Only stores references, so it returns 0 under normal conditions. Settings and
            // callback must be given here before any AuthenticateUser call.
            try
            {
                _pluginSettings = settings;
                _callback = callback;
            }
            catch
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Called when the IdentityAgent is shutting down.
        /// </summary>
        public void UnInitialize()
        {
        }

        /// <summary>
        /// Returns 0 on success and 1 otherwise, including when any exception escapes
        /// ShowForgotDialog or ApplyPluginSettings.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            // The user is assigned before ApplyPluginSettings and the dialog, because
            // ShowForgotDialog and the handlers read User.IsPasswordChange and
            // User.SessionAccount.
            _viewModel.User = user;
            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(_pluginSettings, _callback);

                if (ShowForgotDialog() == WVCDialogResult.OK)
                {
                    return 0;
                }

                //set password change cancel slider to true if user cancel on change password step
                if (user.IsPasswordChange == true)
                {
                    // A cancelled password-change flow is recorded in the session account as
                    // useridentity/iscancel = true.
                    user.SessionAccount.SetSettingAsBool("useridentity", "iscancel", true);
                }
                // A static completion flag can turn a non-OK dialog result into success. For
                // example, a Cancel result with this flag set still returns 0.
                if (Utilities.IS_PASSWORD_EXPIRED_PROCESS_COMPLETED)
                {
                    return 0;
                }

                return 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public int EnrollUser(IUser user)
        {
            // Enrollment is not handled by this plugin, and calling it throws.
            throw new NotImplementedException();
        }

        #region private functions

        /// <summary>
        /// Handles fail dialog for none portalchallenege application
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleFail()
        {
            // The view model supplies the failure text. A null, empty or whitespace-only message
            // falls back to the generic text.
            string message = (_viewModel as ForgotViewModel).HandleError();

            if (!string.IsNullOrWhiteSpace(message))
            {
                MessageBox.Show(message ?? "");
            }
            else
            {
                MessageBox.Show("Authentication Failed");
            }
            // Always Cancel, so AuthenticateUser returns 1 unless the static completion flag is
            // set.
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles reset dialog for none portalchallenege reset application
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleResetDialog()
        {
            // A password-change user has the view model step set first, so NextStep moves into the
            // update step without a prior verification dialog.
            if ((_viewModel as ForgotViewModelBase).User.IsPasswordChange == true)
            {
                (_viewModel as ForgotViewModel).setStep();
            }

            if ((_viewModel as ForgotViewModel).NextStep(btnNext))
            {
                (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                // This local hides the Window.DialogResult property. After ShowDialog returns the
                // value is non-null, and it is true only when DialogComplete closed the window.
                bool? DialogResult = ShowDialog();

                if (DialogResult.Value)
                {
                    return WVCDialogResult.OK;
                }
                else
                {
                    return WVCDialogResult.Cancel;
                }
            }
           
            return WVCDialogResult.Cancel;
        }
        /// <summary>
        /// Handles Multi-Factor authentication implementation
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleMFA()
        {
            // Unlike the other handlers, a non-OK MFA result is returned as it is rather than
            // mapped to Cancel.
            WVCDialogResult mfaResult = (_viewModel as ForgotViewModel).ShowMFADialog();

            if (mfaResult == WVCDialogResult.OK)
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    (_viewModel as ForgotViewModel).setStep();
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        try
                        {
                            bool? DialogResult = ShowDialog();

                            if (DialogResult.Value)
                            {
                                return WVCDialogResult.OK;
                            }
                            else
                            {
                                return WVCDialogResult.Cancel;
                            }
                        }
                        catch (Exception) { return mfaResult; }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return mfaResult;
        }

        /// <summary>
        /// Handles Email Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleEmailDialog()
        {
            // Email verification, the user agreement and NextStep are all required in order, and a
            // failure at any of the three stages returns Cancel.
            if ((_viewModel as ForgotViewModel).ShowEmailDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles SMS Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleSMSDialog()
        {
            // Same three-stage chain as the email handler, with SMS verification as the first
            // stage.
            if ((_viewModel as ForgotViewModel).ShowSMSDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles Portal challenge Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandlePortalChallengeDialog()
        {
            // Same chain, with the portal challenge dialog as the first stage.
            if ((_viewModel as ForgotViewModel).ShowPortalChallangeDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();

                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles pictograph Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandlePictographDialog()
        {
            // Same chain, with the pictograph dialog as the first stage.
            if ((_viewModel as ForgotViewModel).ShowPictographDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles Ping Me Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandlePingmeDialog()
        {
            // Same chain, with the ping-me dialog as the first stage.
            if ((_viewModel as ForgotViewModel).ShowPingmeDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();
                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        /// <summary>
        /// Handles totp Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleTotpDialog()
        {
            // Same chain, with the one-time-password dialog as the first stage.
            if ((_viewModel as ForgotViewModel).ShowOTPDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }


        /// <summary>
        /// Handles duo Auth strategy
        /// </summary>
        /// <returns>WVCDialogResult value</returns>
        private WVCDialogResult HandleDuoDialog()
        {
            log.Debug("before show duo dialog");
            // Same chain, with the Duo dialog as the first stage. It is the only handler that logs
            // before its first stage.
            if ((_viewModel as ForgotViewModel).ShowDuoDialog())
            {
                if ((_viewModel as ForgotViewModel).ShowUserAgreement())
                {
                    if ((_viewModel as ForgotViewModel).NextStep(btnNext))
                    {
                        (_viewModel as ForgotViewModel).ShowUpdatePasswordDialog();
                        bool? DialogResult = ShowDialog();

                        if (DialogResult.Value)
                        {
                            return WVCDialogResult.OK;
                        }
                        else
                        {
                            return WVCDialogResult.Cancel;
                        }
                    }
                    return WVCDialogResult.Cancel;
                }
                return WVCDialogResult.Cancel;
            }
            return WVCDialogResult.Cancel;
        }

        #endregion

        /// <summary>
        /// Handles Visibility of text beside the busy spinner
        /// </summary>
        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //If something else goes wrong and BusySpinner gets collapsed, break the infinite wait.
            if (!(bool)e.NewValue) return;

            // The label must be made focusable before Focus can move keyboard focus to it.
            BusySpinnerLabel.Focusable = true;
            BusySpinnerLabel.Focus();
            // Clearing the text first and setting it again later makes the label content change
            // even when it already holds the same text.
            BusySpinnerLabel.Text = string.Empty;
            // Background priority queues the text update behind pending higher-priority dispatcher
            // work such as layout and input, so it applies after the spinner becomes visible.
            this.Dispatcher.InvokeAsync(new Action(() =>
            {
                BusySpinnerLabel.Text = "Processing your request";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
