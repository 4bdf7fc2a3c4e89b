/*
 * Hosts the Forgot Username WPF dialog as an authentication plugin. Initialize stores the settings
 * and callback, which AuthenticateUser needs later. AuthenticateUser reads the parent logon window
 * handle from the callback's state and disables that window. It then passes both window handles
 * and this window to the view model. It shows the dialog modally only when the view model's setup
 * and message checks pass. The parent is re-enabled on every exit. The view model's EntryComplete
 * event closes the dialog, which ends ShowDialog so the result can be returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using FontAwesome.WPF;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.ForgotUsername.CP
{
    public partial class MainWindow : Window, IAuthPlugin
    {
        #region Private Fields

        IVMUser _viewModel;
        ILog log;
        ISettings _settings;
        ICallback _callback;
        #endregion

        #region Constructors

        public MainWindow()
        {
            // Casting null to the dictionary type selects that constructor overload.
            var factory = new ZALNERO.RapidIdentityAPI.Factory((System.Collections.Generic.Dictionary<string, string>)null);
            var log = factory.NewLogInstance();

            log.Debug($"Forgot Username: Initializing component");
            InitializeComponent();

            // DataContext is ViewModel.  If this throws, class isn't implementing IVMUser properly
            _viewModel = DataContext as IVMUser;

            log.Debug($"Forgot Username: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }
        #endregion

        #region Event Methods

        /// <summary>
        /// Main window closes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void AuthenticationComplete(object sender, EventArgs e)
        {
            // Closing the modal window returns control from ShowDialog in AuthenticateUser.
            Close();
        }
        #endregion

        #region IAuthPlugin

        /// <summary>
        /// Authenticate User:  Invokes main window
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public int AuthenticateUser(IUser user)
        {
            var factory = new ZALNERO.RapidIdentityAPI.Factory((System.Collections.Generic.Dictionary<string, string>)null);
            var log = factory.NewLogInstance();

            log.Debug("Forgot Username: get new empty settings");
            var settings = factory.NewConfiguration(null);
            log.Debug("Forgot Username: get the current state via callback");
            // Fills the empty configuration with the host's current state; _callback is set only
            // by Initialize, which must run first.
            _callback.GetCurrentState(settings);

            // the plugin will be used in two scenarios: logon and account "unlock/init/whatever".
            // we can only disable the Windows LogonUI window - any attempt to disable the parent of the "Unlock this account"
            // dialog ends misserably

            var windowHandle = 0;
            // Without a stored parent handle, windowHandle stays 0, which skips disabling,
            // z-ordering and re-enabling.
            if (settings.SectionExists("state") && settings.SettingExists("state", "parentwindowhandle"))
            {
                log.Debug(String.Format("Forgot Username: have state settings - retrieve handle to parent window"));

                windowHandle = settings.GetSettingAsInt32("state", "parentwindowhandle");
                log.Debug($"handle: {windowHandle}");
            }

            var ourWindowHandle = 0;
            if (windowHandle != 0)
            {
                // EnsureHandle creates the native window before it is shown, so its handle can be
                // handed to the view model for the first z-order tick.
                var ourWindowNativeHandle = new WindowInteropHelper(this).EnsureHandle();
                ourWindowHandle = (int)ourWindowNativeHandle;

                log.Debug($"Forgot Username: ensure handle: {ourWindowNativeHandle}");
                log.Debug($"Forgot Username: Our dialog {ourWindowNativeHandle} disabling Windows LoginUI {windowHandle} window");

                // Disabling the parent blocks input to the logon window while the dialog is open.
                WinAPI.EnableWindow((IntPtr)windowHandle, false);
            }

            _viewModel.User = user;
            try
            {
                // run method
                (_viewModel as ForgotUsernameViewModelBase).UIWindowHandle = ourWindowHandle;
                (_viewModel as ForgotUsernameViewModelBase).LogonUIWindowHandle = windowHandle;
                (_viewModel as ForgotUsernameViewModel).UIWindow = this;
                (_viewModel as ForgotUsernameViewModelBase).IsUIFeatureVisible = true;
                (_viewModel as ForgotUsernameViewModelBase).ApplyPluginSettings(_settings, _callback);
                // A failed setup or message check returns 1 without showing the dialog.
                if ((_viewModel as ForgotUsernameViewModelBase).InitForgotUsernameProcess())
                {
                    if((_viewModel as ForgotUsernameViewModelBase).CheckUserMessage(_settings) && (_viewModel as ForgotUsernameViewModelBase).CheckPlaceHolderMessage(_settings))
                    {
                        ShowDialog();
                    }
                    else
                    {
                        log.Error($"failed to initialize Forgot Username with error null Api response");
                        return 1;
                    }
                }
                else
                {
                    log.Error($"failed to initialize Forgot Username with error null Api response");
                    return 1;
                }
            }
            catch (Exception ex)
            {
                log.Error($"failed to initialize Forgot Username with error: " + ex.ToString());
                return 1;
            }
            finally
            {
                // Runs on every exit, so the parent is re-enabled whether the dialog ran, setup
                // failed or an exception was caught.
                if (windowHandle != 0)
                {
                    log.Debug($"Our dialog enabling Windows LoginUI {windowHandle} window");

                    WinAPI.EnableWindow((IntPtr)windowHandle, true);
                }
            }
            //After we're free and clear get the result
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        /// <summary>
        /// Enroll User 
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public int EnrollUser(IUser user)
        {
            //Not used in this provider
            throw new NotSupportedException();
        }

        /// <summary>
        /// Initialize Plugin (called once when plugin loaded)
        /// </summary>
        /// <param name="settings">Primitive</param>
        /// <param name="callback">Primitive</param>
        /// <returns></returns>
        public int Initialize(ISettings settings, ICallback callback)
        {
            // Stored for AuthenticateUser; nothing is validated here, and 0 is always returned.
            _settings = settings;
            _callback = callback;

            return 0;
        }

        /// <summary>
        /// UnInitialize Plugin (called once when plugin unloading)
        /// </summary>
        public void UnInitialize()
        {
        }
        #endregion
        #region busyspinner

        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible is acted on; hiding leaves the label as it is.
            if (!(bool)e.NewValue)
            {
                return;
            }

            // The label is made focusable so it can take focus while the spinner is shown.
            BusySpinnerLabel.Focusable = true;
            BusySpinnerLabel.Focus();

            BusySpinnerLabel.Text = string.Empty;

            // The text is cleared above and set again in a later dispatcher pass at Background
            // priority, so the new text arrives as a separate change after the focus move.
            Dispatcher.InvokeAsync(() => BusySpinnerLabel.Text = "Processing your request", System.Windows.Threading.DispatcherPriority.Background);
        }
        #endregion

    }
}
