/*
 * Hosts a WPF dialog that runs a challenge-question authentication step as an auth plugin.
 * Initialize stores the settings and callback, and AuthenticateUser must be called after it.
 * AuthenticateUser passes those values, plus the window's panel, Next button and resources, to the
 * view model taken from DataContext. It then asks the view model for questions on either the
 * password-recovery path or the normal path. If questions are found, the window is shown modally
 * until the view model's EntryComplete event closes it, and the view model's AuthenticationResult
 * is returned.
 */
using ZALNERO.Helper.Windows;
using ZALNERO.Auth.Portal.CP;
using System.Windows;
using ZALNERO.Interfaces;
using System.ComponentModel;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Portal.CP
{
    public partial class MainWindow : Window, IAuthPlugin
    {
        /// <summary>
        /// Read from DataContext after InitializeComponent, then cast to several view-model
        /// interfaces and to PortalViewModel throughout, so the bound object must implement all of
        /// them.
        /// </summary>
        private IVMUser _viewModel;
        private ILog log;
        private ICallback _callback;
        private ISettings _settings;

        public MainWindow()
        {
            IFactory factory = new Factory();
            log = factory.NewLogInstance();
            log.Debug("Portal Challenge: Initializing component");
            InitializeComponent();

            // DataContext is set by the XAML during InitializeComponent, so this read must come
            // after that call.
            _viewModel = DataContext as IVMUser;

            log.Debug("Portal Challenge: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
            (_viewModel as PortalViewModel).PropertyChanged += UserMessageChanged;
        }

        /// <summary>
        /// Closing the window ends the modal ShowDialog in ShowBaseDialog, which lets
        /// AuthenticateUser go on and return the result.
        /// </summary>
        private void AuthenticationComplete(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns 1 if setup throws. Otherwise it returns the view model's AuthenticationResult
        /// once the dialog has closed or been skipped.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            _viewModel.User = user;

            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(_settings, _callback);

                ((PortalViewModel)_viewModel).UIStackPanel = splMain;
                ((PortalViewModel)_viewModel).NextButton = btnNext;
                ((PortalViewModel)_viewModel).Resources = this.Resources;

                log.Debug("Portal Challenge: Display Portal Challenge dialog");
                // Errors while fetching questions or showing the dialog are only logged, so the
                // method still returns the view model's current AuthenticationResult.
                try
                {
                    (_viewModel as PortalViewModelBase).PasswordRecoverid = user.SessionAccount.GetSettingAsString(
                        "useridentity",
                        "passwordrecoveryid");

                    // A non-blank passwordrecoveryid in the session's useridentity settings
                    // selects the forgot-password question path. Otherwise questions are fetched
                    // through the portal API with the stored settings and callback.
                    if (!string.IsNullOrWhiteSpace((_viewModel as PortalViewModelBase).PasswordRecoverid))
                    {
                        if (((PortalViewModelBase)_viewModel).GetForgotPasswordChallangeQuestions())
                        {
                            ShowBaseDialog();

                        }
                    }
                    else
                    {
                        if (this.PortalViewModel.GetChallengeQuestions(_settings, _callback))
                        {
                            ShowBaseDialog();
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    log.Error(string.Format("Failed showing Portal Challenge dialog with error {0}", ex));
                }
            }
            catch (System.Exception ex)
            {
                log.Error(string.Format("failed to initialize Portal Challenge with error: {0}", ex));
                return 1; // failed
            }
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }
        /// <summary>
        /// Builds the question controls first, then blocks in ShowDialog until
        /// AuthenticationComplete closes the window.
        /// </summary>
        public void ShowBaseDialog()
        {
            ((PortalViewModel)_viewModel).ShowAuthChallengeDialog();
            ShowDialog();
        }
        public int EnrollUser(IUser user)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Only stores the values for later use by AuthenticateUser, and always reports 0.
        /// </summary>
        public int Initialize(ISettings settings, ICallback callback)
        {
            _settings = settings;
            _callback = callback;
            return 0;
        }
        public void UnInitialize()
        { }
        /// <summary>
        /// Acts only when the label becomes visible. The label takes focus with empty text, and its
        /// text is set at Background priority so the change arrives in a later dispatcher pass,
        /// after the focus move.
        /// </summary>
        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
            {
                return;
            }

            BusySpinnerLabel.Focusable = true;
            BusySpinnerLabel.Focus();
            BusySpinnerLabel.Text = string.Empty;
            Dispatcher.InvokeAsync(() => { BusySpinnerLabel.Text = "Processing your request"; }, System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Runs on every view-model property change. Focus moves to the message label only when a
        /// non-empty message is flagged as newly set, and clearing the flag stops later changes
        /// from pulling focus again.
        /// </summary>
        private void UserMessageChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((_viewModel as PortalViewModelBase).UserMessage.Length > 0 && (_viewModel as PortalViewModelBase).IsUserMessageSet)
            {
                lblUserMessage.Focus();
                (_viewModel as PortalViewModelBase).IsUserMessageSet = false;
            }
        }
        /// <summary>
        /// Moves focus to the message label while a message is still flagged as newly set; unlike
        /// UserMessageChanged, it leaves the flag unchanged.
        /// </summary>
        private void SendFocusToMessage(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            if ((_viewModel as PortalViewModelBase).IsUserMessageSet)
            {
                lblUserMessage.Focus();
            }
        }
    }
}
