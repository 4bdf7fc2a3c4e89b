/*
 * Runs the Duo second-factor prompt as a modal WPF window that acts as an authentication plugin.
 * Initialize stores the settings and callback and passes them to the view model. AuthenticateUser
 * then checks the session for a password recovery id, reapplies the stored settings and calls
 * DuoAuthenticationProcess. That method fetches the user's Duo devices, sets up the device
 * dropdown or the single device's buttons, and shows the dialog. The view model's EntryComplete
 * event closes the window, and the method then returns the result the view model holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

using System.Collections.Generic;

namespace ZALNERO.Auth.Duo.CP
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IAuthPlugin
    {
        private IVMUser _viewModel = null;
        private ICallback _callback = null;

        /// <summary>
        /// Kept from Initialize and reused by AuthenticateUser and DuoAuthenticationProcess, so
        /// Initialize must run before either of them.
        /// </summary>
        protected ISettings _pluginSettings = null;

        public MainWindow()
        {
            var log = new Factory((Dictionary<string, string>)null).NewLogInstance();

            log.Debug("Duo: Initializing component");
            InitializeComponent();

            // Attach the view model to the form
            _viewModel = DataContext as IVMUser;

            // Closing the window on EntryComplete ends the ShowDialog call in
            // DuoAuthenticationProcess, so the result can then be read.
            log.Debug("Duo: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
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
            try
            {
                _callback = callback;
                _pluginSettings = settings;

                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(settings, callback);

            }
            catch
            {
                // Any exception while applying settings is reported as 1, and success as 0.
                return 1;
            }
            return 0;
        }

        public void UnInitialize()
        {

        }

        /// <summary>
        /// The recovery id comes from the "useridentity" section of the session account. A nonblank
        /// id sets the static IsPasswordRecovery flag, which every DuoViewModelBase instance
        /// shares. This method only ever sets that flag to true.
        /// </summary>
        public int AuthenticateUser(IUser user)
        {
            (_viewModel as DuoViewModelBase).PasswordRecoverid = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");
            //If private user is not empty, that mean this is a password recover try.
            if (!string.IsNullOrWhiteSpace((_viewModel as DuoViewModelBase).PasswordRecoverid))
            {
                DuoViewModelBase.IsPasswordRecovery = true;
            }
            (_viewModel as DuoViewModelBase).ApplyPluginSettings(_pluginSettings, _callback);

            return DuoAuthenticationProcess(user);
        }

        public int DuoAuthenticationProcess(IUser user)
        {
            _viewModel.User = user;
            // A new server instance is built and initialized from the stored settings on every
            // call.
            IRapidIdentityAPI RapidIdentityAPI = new Factory(_pluginSettings).NewServerInstance();
            RapidIdentityAPI.Initialize(_pluginSettings);

            DuoInitResponse dr = (RapidIdentityAPI.GetDuoAPI() as IDuoAPI).DuoInitialization(_viewModel.User.UserID, _pluginSettings);

            // The "auth" branch needs at least one device. An "auth" result with no devices, or a
            // null response, falls through to the INVALID_DUO message. The result text is compared
            // in lower case.
            if (dr != null && dr.Devices!=null && dr.Devices.Any() && dr.Result != null && dr.Result.ToLower()== "auth")
            {
                // With two or more devices the title is hidden and the dropdown lists them.
                // DeviceDropdown_SelectionChanged then sets the buttons for whichever device is
                // selected.
                if (dr.Devices.Count > 1)
                {
                    lbl_DuoTitle.Visibility = Visibility.Collapsed;
                    foreach (Devices device in dr.Devices)
                    {
                        // A blank DisplayName is filled in. A phone named "Work" with number "555"
                        // becomes "Work (555)", and with no name it becomes "phone (555)". Other
                        // devices get their Name, or their Type if the name is blank.
                        if (string.IsNullOrWhiteSpace(device.DisplayName))
                        {
                            if (device.Type.ToLower() == "phone" && !string.IsNullOrWhiteSpace(device.Number))
                            {
                                device.DisplayName = string.IsNullOrWhiteSpace(device.Name) ? device.Type + " (" + device.Number + ")" : device.Name + " (" + device.Number + ")";
                            }
                            else if (string.IsNullOrWhiteSpace(device.Name))
                            {
                                device.DisplayName = device.Type;
                            }
                            else
                            {
                                device.DisplayName = device.Name; 
                            }
                        }
                        
                    }

                    deviceDropdown.ItemsSource = dr.Devices;
                    deviceDropdown.SelectedItem = dr.Devices.FirstOrDefault();


                }
                else
                {
                    // With exactly one device, its buttons are set directly and the dropdown is
                    // collapsed.
                    Devices SelectedDevice = dr.Devices[0];
                    SetCapabilities(SelectedDevice);
                    lbl_DuoTitle.Visibility= Visibility.Visible;
                    deviceDropdown.Visibility= Visibility.Collapsed;
                    deviceText.Visibility = Visibility.Hidden;
                }
                // Blocks until EntryComplete closes the window.
                this.ShowDialog();
            }else if(dr != null && dr.Result != null && dr.Result.ToLower() == "enroll")
            {
                // An "enroll" result shows a message, clears the recovery flag and records Failed.
                MessageBox.Show(DuoViewModelBase.INVALID_DUOAUTHENTICATION);
                DuoViewModelBase.IsPasswordRecovery = false;
                (_viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }
            else
            {
                MessageBox.Show(DuoViewModelBase.INVALID_DUO);
                (_viewModel as IVMAuthenticationResult).AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }


            // In the auth branch this is whatever the view model set while the dialog was open.
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }


        private void DeviceDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection changes nothing.
            if (deviceDropdown.SelectedItem != null)
            {
                var selectedDevice = (Devices)deviceDropdown.SelectedItem;
                // SetCapabilities only makes buttons visible and never hides them. Without this
                // reset, buttons from the previously selected device would stay visible.
                Reset_Capabilities();
                SetCapabilities(selectedDevice);
               
            }
        }
        public void Reset_Capabilities()
        {
            pushButton.Visibility = Visibility.Collapsed;
            smsButton.Visibility = Visibility.Collapsed;
            passcodeButton.Visibility = Visibility.Collapsed;

        }

        public void SetCapabilities(Devices selectedDevice)
        {
            // A device with no capabilities leaves both the view model and the buttons unchanged.
            if (selectedDevice != null && selectedDevice.Capabilities != null && selectedDevice.Capabilities.Any())
            {
                (_viewModel as IVMAuthenticationDevice).SelectedDevice = selectedDevice.Device;
                (_viewModel as IVMAuthenticationDevice).Number = selectedDevice.Number;
                // SmsNextCode is only overwritten when it is non-null, so otherwise the earlier
                // device's value stays.
                if (selectedDevice.SmsNextCode != null)
                {
                    (_viewModel as IVMAuthenticationDevice).SmsNextCode = selectedDevice.SmsNextCode;
                }
                foreach (string cap in selectedDevice.Capabilities)
                {
                    // Capability names are matched exactly, and any name other than these three
                    // shows no button.
                    switch (cap)
                    {
                        case "push":
                            pushButton.Visibility = Visibility.Visible;
                            break;
                        case "sms":
                            smsButton.Visibility = Visibility.Visible;
                            break;
                        case "mobile_otp":
                            passcodeButton.Visibility = Visibility.Visible;
                            break;
                    }
                }
            }
        }
    }
}
