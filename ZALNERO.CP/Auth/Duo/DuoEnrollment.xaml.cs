using System;
using System.Collections.Generic;
using System.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Interaction logic for DuoEnrollment.xaml
    /// </summary>
    public partial class DuoEnrollment : Window, IAuthPlugin
    {
        private IVMUser _viewModel = null;

        /// <summary>
        /// The view model comes from the XAML DataContext, so it exists only after
        /// InitializeComponent.
        /// </summary>
        public DuoEnrollment()
        {
            var log = new Factory((Dictionary<string, string>)null).NewLogInstance();

            log.Debug("Duo Enrollment: Initializing component");
            InitializeComponent();

            // Attach the view model to the form
            _viewModel = DataContext as IVMUser;

            log.Debug("Duo Enrollment: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        /// <summary>
        /// The view model raises this when enrollment finishes; closing ends ShowDialog in
        /// EnrollUser.
        /// </summary>
        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Prompt the user to enroll a Duo device and return the status of the operation
        /// </summary>
        /// <returns>The status (WinFormsSupport.VM_STATUS) of the operation</returns>
        public int EnrollUser(IUser user)
        {
            ((DuoEnrollmentViewModel)_viewModel).DisplayPlatform = "CP";
            // The platform tag and user are set before the modal dialog opens.
            _viewModel.User = user;
            ShowDialog();
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        /// <summary>
        /// To authenticate, we must pass the settings for each plugin to the View Model properties.
        /// </summary>

        public int Initialize(ISettings settings, ICallback callback)
        {
            // A settings failure returns 1 to the host; success returns 0.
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

        /// <summary>
        /// This window only enrolls; authenticating through it throws.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            throw new NotImplementedException();
        }

    }
}
