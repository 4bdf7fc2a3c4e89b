/*
 * Hosts the email code dialog as an authentication plugin whose view model comes from the window's
 * DataContext. The host calls Initialize to store settings and a callback, then AuthenticateUser.
 * AuthenticateUser hands the user to the view model and checks for an alternate email. It then
 * either applies settings for a recovery or sends a code, and shows the dialog modally. The view
 * model's EntryComplete event closes the window, and the result is read back from the view model
 * afterwards.
 */
#region Directives
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
#endregion

namespace ZALNERO.Auth.Email.CP
{
    public partial class MainWindow : Window, IAuthPlugin
    {
        private IVMUser _viewModel;
        private ISettings _settings;
        private ICallback _callback;
        private ZALNERO.Interfaces.ILog log;

        public MainWindow()
        {
            // The null dictionary is cast only to choose the factory constructor, so logging works
            // before any settings arrive.
            log = new ZALNERO.RapidIdentityAPI.Factory((System.Collections.Generic.Dictionary<string, string>)null).NewLogInstance();
            log.Debug("Email: Initializing component");
            this.InitializeComponent();

            // Read after InitializeComponent, because the cast expects the view model to already
            // be the DataContext.
            _viewModel = (IVMUser)DataContext;
            log.Debug("Email: Capture EntryComplete Event");
            ((IVMUserEvent)_viewModel).EntryComplete += new EventHandler(AuthenticationComplete);
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            // Closing ends the modal ShowDialog, which returns control to AuthenticateUser.
            Close();
        }

        public int AuthenticateUser(IUser user)
        {
            _viewModel.User = user;

            try
            {
                if (((EmailViewModelBase)_viewModel).UserPropertiesAvailable())
                {
                    ((EmailViewModelBase)_viewModel).PasswordRecoverId = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");

                    // In recovery no send happens here; the settings are applied so the dialog can
                    // resend later.
                    if (!string.IsNullOrWhiteSpace(((EmailViewModelBase)_viewModel).PasswordRecoverId))
                    {
                        ((EmailViewModelBase)_viewModel).ApplyPluginSettings(_settings, _callback);
                        ShowDialog();
                    }
                    else if (EmailViewModel.SendEmail(_settings, _callback))
                    {
                        ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("failed to initialize Email with error: " + ex.ToString());
                // Any exception during setup is logged and reported as Failed instead of reading
                // the view model's result.
                return (int)AuthenticationResult.Failed;
            }

            // If UserPropertiesAvailable returned false, no dialog was shown and this returns the
            // Failed value the view model stored.
            return ((IVMAuthenticationResult)_viewModel).AuthenticationResult;
        }

        public int EnrollUser(IUser user)
        {
            throw new NotSupportedException();
        }

        public int Initialize(ISettings settings, ICallback callback)
        {
            _settings = settings;
            _callback = callback;
            return (int)AuthenticationResult.Succeeded;
        }

        public void UnInitialize()
        {
        }

        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The text is cleared now and set in a later Background-priority dispatcher pass, so
            // the focused label gets its message as a separate change after the visibility update.
            if ((bool)e.NewValue == true)
            {
                BusySpinnerLabel.Focusable = true;
                BusySpinnerLabel.Focus();
                BusySpinnerLabel.Text = string.Empty;

                // Please don't change DispatcherPriority, It is working!!
                this.Dispatcher.InvokeAsync(() =>
                {
                    BusySpinnerLabel.Text = "Processing your request";

                }, DispatcherPriority.Background);
            }
        }
    }
}
