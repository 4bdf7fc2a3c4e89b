/*
 * Acts as the authentication plugin window that shows the user agreement and returns its result
 * code. Initialize must be called before AuthenticateUser, because it stores the settings and
 * callback that AuthenticateUser passes on. AuthenticateUser wires this window's controls into the
 * view model, then either loads the agreement from a session setting for the password-recovery
 * type or fetches it from the server. It shows the dialog modally, and the view model's
 * EntryComplete event closes the dialog so the stored result can be returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FontAwesome.WPF;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;

namespace ZALNERO.Auth.Agreement.CP
{
    public partial class MainWindow : Window, IAuthPlugin
    {
        private IVMUser _viewModel;

        private ILog log;
        private ICallback _callback;
        private ISettings _settings;

        public MainWindow()
        {
            // The null is cast to pick the dictionary overload of the Factory constructor; it is
            // used here only to create the logger.
            IFactory factory = new Factory((Dictionary<string, string>)null);
            log = factory.NewLogInstance();
            log.Debug("User Agreement: Initializing component");

            InitializeComponent();
            // The EntryComplete subscription below assumes DataContext is already set once
            // InitializeComponent returns.
            _viewModel = this.DataContext as IVMUser;

            log.Debug("User Agreement: Capture EntryComplete Event");
            ((IVMUserEvent)_viewModel).EntryComplete += AuthenticationComplete;
        }

        /// <summary>
        /// Closing the window ends the modal ShowDialog call in ShowBaseDialog, which lets
        /// AuthenticateUser go on to return its result.
        /// </summary>
        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }

        public int AuthenticateUser(IUser user)
        {
            AgreementViewModel.userAgreementID = user.SessionAccount.GetSettingAsString("useridentity", "useragreementid");
            AgreementViewModel.showEveryTime = user.SessionAccount.GetSettingAsBool("useridentity", "useragreementeverytime");
            _viewModel.User = user;
            ((IVMSetUserAuthPolicies)_viewModel).ApplyPluginSettings(_settings, _callback);
            // The view model builds its UI directly into these controls, so they must be assigned
            // before ShowBaseDialog runs.
            AgreementViewModel.UIStackPanel = this.splMain;
            AgreementViewModel.NextButton = this.btnNext;
            AgreementViewModel.Resources = Resources;
            AgreementViewModel.webGrid = this.webGrid;
            log.Debug("User Agreement: Display User Agreement dialog");
            try
            {
                var forgotagreementtype = user.SessionAccount.GetSettingAsString("useridentity", "forgotpolicyagreementtype");
                if (!string.IsNullOrWhiteSpace(forgotagreementtype))
                {
                    // An unknown type name makes Enum.Parse throw, which the catch turns into 1. A
                    // known type other than AgreementValidation shows no dialog and returns the
                    // view model's current AuthenticationResult.
                    if ((AuthenticationType) Enum.Parse(typeof(AuthenticationType), forgotagreementtype) == AuthenticationType.AgreementValidation)
                    {
                        AgreementViewModel.UserAgreement= JsonConvert.DeserializeObject<UserAgreementAuthn>(user.SessionAccount.GetSettingAsString("useridentity", "useragreementauthn"));
                        if (AgreementViewModel.UserAgreement!=null)
                        {
                            ShowBaseDialog();
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }
                else if (AgreementViewModel.GetUserAgreement(_settings, _callback))
                {
                    // Already-read agreements are skipped with 0 unless useragreementeverytime is
                    // set. When GetUserAgreement returns false, no dialog is shown and the Failed
                    // result it stored is returned below.
                    if (AgreementViewModel.showEveryTime || !AgreementViewModel.UserAgreement.read)
                    {
                        ShowBaseDialog();
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception, including errors from deserialization, the server or parsing,
                // is logged and reported as result 1.
                log.Error($"failed to initialize User Agreement with error: {e}");
                return 1;
            }
            return ((IVMAuthenticationResult)_viewModel).AuthenticationResult;
        }

        public void ShowBaseDialog()
        {
            AgreementViewModel.ShowUserAgreementDialog();
            // The dialog is modal, so this blocks until EntryComplete closes the window.
            this.ShowDialog();
        }

        public int EnrollUser(IUser user)
        {
            throw new NotImplementedException();
        }

        public int Initialize(ISettings settings, ICallback callback)
        {
            _settings = settings;
            _callback = callback;
            return 0;
        }

        public void UnInitialize() { }

        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is Boolean show)
            {
                if (show)
                {
                    BusySpinnerLabel.Focusable = true;
                    BusySpinnerLabel.Focus();
                    BusySpinnerLabel.Text = "";
                    // The label text is cleared first and then set again at Background priority
                    // after focus has moved, so the text change arrives as a separate update on
                    // the focused label.
                    this.Dispatcher.InvokeAsync(() => BusySpinnerLabel.Text = "Processing your request", DispatcherPriority.Background);
                }
            }
        }
    }
}
