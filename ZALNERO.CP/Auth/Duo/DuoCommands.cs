/*
 * The passcode and SMS windows use these commands to check codes with Duo. Both OK commands send
 * the typed code through SendAgainCommand.VerifyPasscode on a worker thread and set
 * waitingForServer around the await. They then record Succeeded or Failed and either complete the
 * entry or show the invalid-code message. SendAgainCommand has Duo text new passcodes. Every
 * server call builds a new API instance through Api, and each request carries the shared
 * DuoViewModelBase.IsPasswordRecovery flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Checks the passcode typed in the passcode window's PasswordBox (the command parameter).
    /// </summary>
    internal class OKCommand : ICommand
    {
        private PasscodeViewModel _uvm;

        public OKCommand(PasscodeViewModel uvm)
        {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public async void Execute(object parameter)
        {
            // A PasswordBox's Password is not a bindable property, so the text is read from the
            // parameter here. Any other parameter leaves the existing Passcode to be sent.
            _uvm.Passcode = (parameter as PasswordBox)?.Password ?? _uvm.Passcode;
            _uvm.waitingForServer = true;
            // The device is null for the passcode window. The SMS command passes the selected
            // device instead.
            bool verified = await SendAgainCommand.VerifyPasscode(_uvm.User, _uvm.PluginSettings, null, _uvm.Passcode);
            _uvm.waitingForServer = false;
            // The result is stored before OnOKButtonClick raises EntryComplete, so it is already
            // in place when the entry completes.
            _uvm.AuthenticationResult = verified ? (int)AuthenticationResult.Succeeded : (int)AuthenticationResult.Failed;
            if (verified)
            {
                _uvm.OnOKButtonClick();
            }
            else
            {
                _uvm.UserMessage = PasscodeViewModelBase.INVALID_PASSCODE;
            }
        }

        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }

    /// <summary>
    /// Checks the code the user received by SMS.
    /// </summary>
    internal class SmsOkCommand : ICommand
    {
        private SmsViewModel _uvm;

        public SmsOkCommand(SmsViewModel uvm)
        {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A blank or whitespace-only code disables OK. WPF re-queries this only when
            // ChangeCanExecute raises CanExecuteChanged.
            return !string.IsNullOrWhiteSpace(_uvm.Sms);
        }

        public async void Execute(object parameter)
        {
            _uvm.waitingForServer = true;
            // The SMS code is checked as factor "passcode" against SmsViewModelBase.Device, the
            // same static device that SendSms texts.
            bool verified = await SendAgainCommand.VerifyPasscode(_uvm.User, _uvm.PluginSettings, SmsViewModelBase.Device, _uvm.Sms);
            _uvm.waitingForServer = false;
            _uvm.AuthenticationResult = verified ? (int)AuthenticationResult.Succeeded : (int)AuthenticationResult.Failed;
            if (verified)
            {
                _uvm.OnOKButtonClick();
            }
            else
            {
                _uvm.UserMessage = SmsViewModelBase.INVALID_SMS;
            }
        }

        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }

    /// <summary>
    /// Has Duo send new passcodes by SMS to the selected device.
    /// </summary>
    internal class SendAgainCommand : ICommand
    {
        private SmsViewModel _uvm;

        public SendAgainCommand(SmsViewModel uvm)
        {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The result is not used here, because SendSms itself shows a message box when the
            // send fails.
            SendSms(_uvm.User, _uvm.PluginSettings, SmsViewModelBase.Device);
        }

        /// <summary>
        /// Factor "sms" only sends the passcodes; false, after telling the user, when it fails.
        /// </summary>
        public static bool SendSms(IUser user, ISettings settings, string device)
        {
            try
            {
                // This runs on the caller's thread, so the window waits for Duo's answer.
                // Exceptions from building or initializing the API are caught as well.
                return Api(settings).DuoAuth(new DuoAuthRequest { target = user.UserID, factor = "sms", device = device, isPasswordRecovery = DuoViewModelBase.IsPasswordRecovery }, user, settings);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + ex.Message);
                return false;
            }
        }

        public static Task<bool> VerifyPasscode(IUser user, ISettings settings, string device, string passcode)
        {
            // Task.Run keeps the round trip off the UI thread. Any exception becomes false, so an
            // unreachable server is reported to the user as an invalid code.
            return Task.Run(() =>
            {
                try
                {
                    return Api(settings).DuoAuth(new DuoAuthRequest { target = user.UserID, factor = "passcode", device = device, passcode = passcode, isPasswordRecovery = DuoViewModelBase.IsPasswordRecovery }, user, settings);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        private static IDuoAPI Api(ISettings settings)
        {
            // A new server instance is created and initialized for every request, so nothing is
            // kept between calls.
            IRapidIdentityAPI api = new Factory(settings).NewServerInstance();
            api.Initialize(settings);
            return api.GetDuoAPI() as IDuoAPI;
        }
    }
}
