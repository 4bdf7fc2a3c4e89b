/*
 * A WPF window that serves as an authentication plugin used only for enrollment. The constructor
 * takes its view model from the XAML DataContext and closes the window when the view model raises
 * EntryComplete. Initialize hands the settings and callback to the view model, and EnrollUser sets
 * the user, shows the window modally and returns the view model's result once it closes.
 */
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Interaction logic for DuoEnrollmentQRScanner.xaml
    /// </summary>
    public partial class DuoEnrollmentQRScanner : Window, IAuthPlugin
    {
        private IVMUser _viewModel;

        public DuoEnrollmentQRScanner()
        {
            ILog log = new Factory((Dictionary<string, string>)null).NewLogInstance();

            log.Debug("Duo Enrollment: Initializing component");
            InitializeComponent();

            // DataContext is only populated by InitializeComponent, so this must follow it; if the
            // object lacks any interface cast below, "as" yields null and the member access
            // throws.
            _viewModel = DataContext as IVMUser;

            log.Debug("Duo Enrollment: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }

        public int EnrollUser(IUser user)
        {
            _viewModel.User = user;
            // ShowDialog blocks until EntryComplete closes the window, so the result read next is
            // final.
            ShowDialog();
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        public int Initialize(ISettings settings, ICallback callback)
        {
            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(settings, callback);
            }
            catch
            {
                // Any exception from applying settings is reported as 1 instead of propagating;
                // success returns 0.
                return 1;
            }
            
            return 0;
        }

        public void UnInitialize()
        {
            return;
        }

        public int AuthenticateUser(IUser user)
        {
            throw new NotSupportedException("Authentication is not supported by the enrollment window.");
        }
    }
}
