/*
 * Runs a modal WPF password prompt as an authentication plugin. The host calls Initialize first,
 * then AuthenticateUser or ForgotVisibility. These read Utilities flags and user settings to set
 * up the view model and the Forgot button, block on the dialog, and return the view model's
 * AuthenticationResult once the dialog closes. The view model's EntryComplete event is what closes
 * it. The class's own ShowDialog hides Window's, so unqualified calls tie the dialog to the host
 * login window while base.ShowDialog skips that. The remaining handlers swap the masked
 * PasswordBox with a plaintext TextBox that also serves as placeholder.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using FontAwesome.WPF;
using DependencyPropertyChangedEventArgs = System.Windows.DependencyPropertyChangedEventArgs;
using Label = System.Windows.Controls.Label;

namespace ZALNERO.Auth.Password.CP
{
    public partial class MainWindow : IAuthPlugin
    {
        /// <summary>
        /// Same value as the Win32 ERROR_INVALID_PASSWORD code; it is compared with
        /// Utilities.AD_CHANGE_PASSWORD_RESULT to show an incorrect-password message in the domain
        /// change-password flow.
        /// </summary>
        private const uint ERROR_INVALID_PASSWORD = 86;

        /// <summary>
        /// Taken from the XAML DataContext and cast to several view-model interfaces and to
        /// PasswordViewModelBase throughout, so the DataContext must implement all of them.
        /// </summary>
        private IVMUser _viewModel;
        /// <summary>
        /// Assigned only in Initialize; ShowDialog dereferences it, so Initialize must run before
        /// any dialog is shown.
        /// </summary>
        private ICallback _callback;
        /// <summary>
        /// True while the masked PasswordBox is the visible field; RevealPassword clears it,
        /// ConcealPassword sets it back, and GotFocus reads it.
        /// </summary>
        private bool _IsPasswordVisible = true;

        public MainWindow()
        {
            // create a logger
            IFactory factory = new Factory();
            var logger = factory.NewLogInstance();

            logger.Debug("Password: Initializing component");

            InitializeComponent();

            // A DataContext that is not an IVMUser leaves this null, and the event subscription
            // below then throws.
            _viewModel = DataContext as IVMUser;

            // Closing on EntryComplete is what ends the modal ShowDialog calls, so
            // AuthenticateUser can go on to read the result.
            logger.Debug("Password: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            // Close ends whichever ShowDialog is blocking and returns control to AuthenticateUser
            // or ForgotVisibility.
            Close();
        }

        /// <summary>
        /// Chooses a dialog setup from the local-account, connection, domain and change-password
        /// flags, then shows the dialog and returns the result after it closes. Only branches
        /// calling the unqualified ShowDialog attach to the host window. The offline and non-domain
        /// cases use base.ShowDialog and hide Forgot.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            //setup logging
            IFactory factory = new Factory();
            var logger = factory.NewLogInstance();
            logger.Debug("Password AuthenticateUser start");

            ((PasswordViewModelBase)_viewModel).ProgressIndicatorMsg = "Password Authentication";
            lblProgressIndicatorMsg.Focus();

            if (Utilities.IS_LOCALACCOUNT)
            {
                if (Utilities.ISConnection)
                {
                    // In change-password mode no User is assigned here; the prompt asks for the
                    // current password and shows help text.
                    if (Utilities.IS_SESSION_CHANGE_PASSWORD)
                    {
                        btnForgot.Visibility = Visibility.Hidden;
                        ((PasswordViewModelBase)_viewModel).ProgressIndicatorMsg = "Update Password";
                        ((PasswordViewModelBase)_viewModel).PasswordTextboxContent = "Enter Current Password";
                        ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = true;

                        // show password cp with change password status message
                        ShowDialog();
                    }
                    else
                    {
                        // Also copied into DisplayPasswordRelatedButtons; when true, this setting
                        // alone forces Forgot hidden below.
                        bool shouldShowPasswordRelatedButtons =
                            user.SessionAccount.GetSettingAsBool("useridentity", "passwordrelatedbuttons");

                        ((PasswordViewModelBase)_viewModel).DisplayPasswordRelatedButtons = shouldShowPasswordRelatedButtons;
                        _viewModel.User = user;

                        // Forgot is hidden and the recovery id cleared if the user is not
                        // Forgot-enabled, is flagged invaliduser, or passwordrelatedbuttons is
                        // set. For example, a Forgot-enabled user with both settings false takes
                        // the else branch and keeps the button.
                        if (!((PasswordViewModelBase)_viewModel).IsForgotEnableForUser(user) ||
                            _viewModel.User.SessionAccount.GetSettingAsBool("useridentity", "invaliduser") ||
                            shouldShowPasswordRelatedButtons)
                        {
                            user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid",
                                string.Empty);

                            //not valid user, allow user to login directly
                            btnForgot.Visibility = Visibility.Hidden;
                            ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                            // Unqualified call: goes through this class's ShowDialog, which
                            // disables the host login window while the dialog is open.
                            ShowDialog();
                        }
                        else
                        {
                            ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                            // base.ShowDialog skips the parent-window handling, and Forgot keeps
                            // whatever visibility it already has.
                            base.ShowDialog();
                        }
                    }
                }
                else
                {
                    // Local account without a connection: no Forgot option and the plain Window
                    // dialog.
                    _viewModel.User = user;

                    btnForgot.Visibility = Visibility.Hidden;
                    ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                    base.ShowDialog();
                }
            }
            else if (Utilities.ISConnection)
            {
                // Connected non-local accounts follow the same flow as the local-account branch.
                // The only difference is that a failed domain password change also sets
                // UserMessage.
                if (Utilities.IS_DOMAIN_CONNECTED)
                {
                    if (Utilities.IS_SESSION_CHANGE_PASSWORD)
                    {
                        btnForgot.Visibility = Visibility.Hidden;
                        // UserMessage is set only for this code; any other change result leaves it
                        // unchanged.
                        if (Utilities.AD_CHANGE_PASSWORD_RESULT == ERROR_INVALID_PASSWORD){
                            ((PasswordViewModelBase)_viewModel).UserMessage = "The user name or password is incorrect. Try again.";
                        }
                        ((PasswordViewModelBase)_viewModel).ProgressIndicatorMsg = "Update Password";
                        ((PasswordViewModelBase)_viewModel).PasswordTextboxContent = "Enter Current Password";
                        ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = true;

                        // show password cp with change password status message
                        ShowDialog();
                    }
                    else
                    {
                        var isValidUserAndShouldShowPasswordRelatedButtons =
                            user.SessionAccount.GetSettingAsBool("useridentity", "passwordrelatedbuttons");

                        ((PasswordViewModelBase)_viewModel).DisplayPasswordRelatedButtons = isValidUserAndShouldShowPasswordRelatedButtons;
                        _viewModel.User = user;

                        if (!((PasswordViewModelBase)_viewModel).IsForgotEnableForUser(user) ||
                            _viewModel.User.SessionAccount.GetSettingAsBool("useridentity", "invaliduser") ||
                            isValidUserAndShouldShowPasswordRelatedButtons)
                        {
                            user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid",
                                string.Empty);

                            //not valid user, allow user to login directly
                            btnForgot.Visibility = Visibility.Hidden;
                            ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                            ShowDialog();
                        }
                        else
                        {
                            ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                            base.ShowDialog();
                        }
                    }
                }
                else
                {
                    // Connected but not domain-joined: Forgot is hidden and the dialog is not tied
                    // to the host window.
                    _viewModel.User = user;

                    btnForgot.Visibility = Visibility.Hidden;
                    ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                    base.ShowDialog();
                }
            }
            else
            {
                // No connection: handled the same way as the offline local-account case.
                _viewModel.User = user;

                btnForgot.Visibility = Visibility.Hidden;
                ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                base.ShowDialog();
            }

            // Read only after the modal dialog returns; this window never sets the result itself.
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        /// <summary>
        /// Repeats the connected, non-change-password path of AuthenticateUser without checking
        /// account type or domain. When offline, User is not assigned and Forgot is hidden.
        /// </summary>
        public int ForgotVisibility(IUser user)
        {
            if (Utilities.ISConnection)
            {
                bool shouldShowPasswordRelatedButtons = user.SessionAccount.GetSettingAsBool("useridentity", "passwordrelatedbuttons");
                ((PasswordViewModelBase)_viewModel).DisplayPasswordRelatedButtons = shouldShowPasswordRelatedButtons;
                _viewModel.User = user;

                if (!((PasswordViewModelBase)_viewModel).IsForgotEnableForUser(user) ||
                    _viewModel.User.SessionAccount.GetSettingAsBool("useridentity", "invaliduser")
                    || shouldShowPasswordRelatedButtons)
                {
                    user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", string.Empty);

                    //not valid user, allow user to login directly
                    btnForgot.Visibility = Visibility.Hidden;
                    ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                    ShowDialog();
                }
                else
                {
                    ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                    base.ShowDialog();
                }
            }
            else
            {
                btnForgot.Visibility = Visibility.Hidden;
                ((PasswordViewModelBase)_viewModel).IsHelpTextVisiible = false;
                base.ShowDialog();
            }

            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        public void ShowDialog()
        {
            IFactory f = new Factory();//Pass empty or null because we dont want to process the events here.
            var logger = f.NewLogInstance();

            // Filled by the host callback with its current state; only the
            // state/parentwindowhandle setting is used from it.
            var configurationStore = f.NewConfiguration();

            logger.Debug("Password: get the current state via callback");
            _callback.GetCurrentState(configurationStore);

            // if current state contains a parent window handle  use it to disable and disallow the subwindow from losing Z-order
            var hWndLoginUI = 0;
            // Zero means no parent handle was supplied. In that case nothing is disabled and both
            // handles passed to SetWindowPositionOnTop are 0.
            if (configurationStore.SectionExists("state") &&
                configurationStore.SettingExists("state", "parentwindowhandle"))
            {
                logger.Debug("Password: have state settings - retrieve handle to parent window");
                hWndLoginUI = configurationStore.GetSettingAsInt32("state",
                    "parentwindowhandle");
                logger.Debug($"Password handle: {hWndLoginUI}");
            }

            var hWndOurwindow = 0;

            if (hWndLoginUI != 0)
            {
                // make our dialog aware the LoginUI is the parent
                var handle = new WindowInteropHelper(this).EnsureHandle();
                // EnsureHandle creates the HWND before the window is shown, so it can be
                // positioned against the host window.
                hWndOurwindow = (int)handle;
                logger.Debug($"Password: ensure handle: {handle}");

                logger.Debug($"Password: Our dialog {handle} disabling Windows LoginUI {hWndLoginUI} window");
                // Disabling the host window keeps input on this dialog; the finally block below
                // re-enables it.
                WinAPI.EnableWindow(new IntPtr(hWndLoginUI), false);
            }

            try
            {
                logger.Debug("Password: before show ");
                WinAPI.SetWindowPositionOnTop(hWndOurwindow, hWndLoginUI);

                // Blocks until Close, for example from AuthenticationComplete.
                base.ShowDialog();
            }
            finally
            {
                // Runs even when showing throws, so the host window is not left disabled.
                if (hWndLoginUI != 0)
                {
                    logger.Debug($"Password: Our dialog enabling Windows LoginUI {hWndLoginUI} window");
                    WinAPI.EnableWindow(new IntPtr(hWndLoginUI), true);
                }
            }
        }

        /// <summary>
        /// Enrollment is not offered by this plugin; callers get NotSupportedException.
        /// </summary>
        public int EnrollUser(IUser user)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stores the callback, then lets the view model apply the plugin settings. Any exception
        /// there is swallowed and reported as Failed, but _callback stays set.
        /// </summary>
        public int Initialize(ISettings settings, ICallback callback)
        {
            _callback = callback;

            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(settings, callback);
            }
            catch
            {
                return (int)AuthenticationResult.Failed;
            }

            return (int)AuthenticationResult.Succeeded;
        }

        public void UnInitialize()
        {
        }

        private void passwordChanged(object sender, RoutedEventArgs e)
        {
            // Keeps the view model's password in step on every change.
            PasswordViewModel.Password = txtPassword.Password;
            // When empty, the overlay shows placeholder text and the eye is hidden. When not
            // empty, the overlay is hidden but still receives the plaintext, so a later reveal
            // shows the current text.
            if (txtPassword.Password.Length == 0)
            {
                txtPasswordMask.Visibility = Visibility.Visible;
                txtPasswordMask.Text = "Enter Password";
                imgEye.Visibility = Visibility.Hidden;
            }
            else
            {
                txtPasswordMask.Visibility = Visibility.Hidden;
                txtPasswordMask.Text = txtPassword.Password;
                imgEye.Visibility = Visibility.Visible;
            }
        }

        //Password visibility logics
        private void imgEye_MouseDown(object sender, RoutedEventArgs e)
        {
            RevealPassword();
        }

        private void imgEye_Event_HidePlaintextPassword(object sender, RoutedEventArgs e)
        {
            ConcealPassword();
        }

        private void txtPasswordMask_KeyUp(object sender, KeyEventArgs e)
        {
            ConcealPassword();
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F8 reveals the plaintext; Handled stops the key from reaching other handlers.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (Keyboard.IsKeyDown(Key.F8))
                {
                    e.Handled = true;
                    RevealPassword();
                }
            }
        }

        /// <summary>
        /// Does nothing on an empty password. Otherwise it hides the PasswordBox and shows the
        /// overlay in a darker colour with the plaintext, caret at the end and focus on it.
        /// </summary>
        private void RevealPassword()
        {
            if (txtPassword.Password.Length > 0)
            {
                _IsPasswordVisible = false;
                txtPassword.Visibility = Visibility.Hidden;

                txtPasswordMask.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 31, 84, 115));
                txtPasswordMask.Text = txtPassword.Password;
                txtPasswordMask.Visibility = Visibility.Visible;
                txtPasswordMask.Select(txtPasswordMask.Text.Length, 0);
                txtPasswordMask.Focus();
            }
        }

        /// <summary>
        /// Reverses RevealPassword and returns the overlay to its LightGray placeholder colour;
        /// also a no-op on an empty password.
        /// </summary>
        private void ConcealPassword()
        {
            if (txtPassword.Password.Length > 0)
            {
                txtPassword.Visibility = Visibility.Visible;
                txtPassword.Focus();

                txtPasswordMask.Foreground = System.Windows.Media.Brushes.LightGray;
                txtPasswordMask.Visibility = Visibility.Hidden;

                _IsPasswordVisible = true;
            }
        }

        /// <summary>
        /// While the masked state is current, focus arriving here is handed to the PasswordBox, so
        /// the overlay is not typed into.
        /// </summary>
        private void GotFocus(Object sender, RoutedEventArgs e)
        {
            if (_IsPasswordVisible)
            {
                txtPasswordMask.Visibility = Visibility.Hidden;
                txtPassword.Visibility = Visibility.Visible;
                txtPassword.Focus();
            }
        }

        /// <summary>
        /// Waits 300 ms on a worker thread, then sets focus in RunWorkerCompleted, which
        /// BackgroundWorker raises on the UI thread when started from it.
        /// </summary>
        private void ShiftFocusToPasswordBox(Object sender, RoutedEventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs workerEvent)
            {
                Thread.Sleep(300);
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs workerEvent)
            {
                txtPassword.Focus();
            };
            worker.RunWorkerAsync();
        }

        private void btnForgot_Click(object sender, RoutedEventArgs e)
        {
            ((PasswordViewModelBase)_viewModel).OnForgotButtonClick();
        }

        /// <summary>
        /// When IsUIElementVisible is true, all input is hidden. When false, the PasswordBox
        /// returns and the overlay shows only as placeholder for an empty password. The eye is
        /// hidden either way, so only the next password change brings it back.
        /// </summary>
        private void PasswordVisibilityOnSpinnerShow(object sender, EventArgs e)
        {
            if ((_viewModel as PasswordViewModelBase).IsUIElementVisible)
            {
                txtPassword.Visibility = Visibility.Hidden;
                txtPasswordMask.Visibility = Visibility.Hidden;
                imgEye.Visibility = Visibility.Hidden;
            }
            else
            {
                txtPassword.Visibility = Visibility.Visible;
                txtPasswordMask.Visibility = txtPassword.Password.Length == 0 ? Visibility.Visible : Visibility.Hidden;
                imgEye.Visibility = Visibility.Hidden;
            }
        }

        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reacts only when the label becomes visible.
            if (!(bool)e.NewValue) return;

            // The label is focused and cleared first, and its text is set at Background priority.
            // The text therefore changes only after the focus shift has been processed.
            BusySpinnerLabel.Focusable = true;
            BusySpinnerLabel.Focus();

            this.BusySpinnerLabel.Text = string.Empty;

            Dispatcher.InvokeAsync(() =>
            {
                BusySpinnerLabel.Text = "Processing your request";
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
