using System;
using System.Collections.Generic;
using System.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Interaction logic for SMS.xaml
    /// </summary>
    public partial class SMS : Window, IAuthPlugin
    {
        private IVMUser _viewModel = null;
        /// <summary>
        /// The view model comes from the XAML DataContext, so it exists only after
        /// InitializeComponent.
        /// </summary>
        public SMS()
        {
            var log = new Factory((Dictionary<string, string>)null).NewLogInstance();

            log.Debug("Duo SMS: Initializing component");
            InitializeComponent();

            // Attach the view model to the form
            _viewModel = DataContext as IVMUser;

            log.Debug("Duo SMS: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Prompt the user for a Duo passcode, authenticate the entered passcode, and return the status of the operation
        /// </summary>
        /// <returns>The status (WinFormsSupport.VM_STATUS) of the operation</returns>
        public int AuthenticateUser(IUser user)
        {
            // The user must be set before the modal dialog so the view model can send and check
            // the SMS code.
            _viewModel.User = user;
            ShowDialog();
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }


        public int EnrollUser(IUser user)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// To authenticate, we must pass the settings for each plugin to the View Model properties.
        /// </summary>

        public int Initialize(ISettings settings, ICallback callback)
        {
            // A settings failure returns 1 to the host instead of throwing.
            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(settings, callback);
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        public void UnInitialize()
        {

        }


        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only when the label becomes visible. The text is cleared, then set again at
            // Background priority after focus moves to the label, so it changes once the label has
            // focus.
            if (!(bool)e.NewValue) return;

            //Make the label able to receive focus
            BusySpinnerLabel.Focusable = true;

            //Transfer logical focus to the text
            BusySpinnerLabel.Focus();

            //Clear the Text property first
            BusySpinnerLabel.Text = string.Empty;


            //Use the Dispatcher to set the Text
            //with lower priority.
            Dispatcher.InvokeAsync(() =>
            {
                BusySpinnerLabel.Text = "Processing your request";
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

    }
}
