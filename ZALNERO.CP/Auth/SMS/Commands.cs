/*
 * Three WPF commands drive an SMS one-time-code screen through a shared SMSViewModel: submit the
 * code, cancel, and send a new code. The OK and send-again commands set the view model's
 * waitingForServer flag, run the server call on a thread-pool task, and poll that flag while
 * pumping UI events until the task clears it. They then read a result the task captured. Each
 * server call takes the normal sign-in path when PasswordRecoverid is blank and the
 * password-recovery path otherwise. Outcomes are reported by writing AuthenticationResult,
 * SMSAuthResponse and UserMessage on the view model.
 */
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ZALNERO.Auth.SMS.CP
{
    //OK BUTTON
    internal class OKCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private SMSViewModel _uvm;
        public OKCommand(SMSViewModel uvm)
        {
            _uvm = uvm;
        }


        /// <summary>
        /// Enabled only when SMS holds at least one character, so null and empty disable it, while
        /// a whitespace-only code still enables it.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (_uvm.SMS != null && _uvm.SMS.Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the flag every 100 ms and calls DoEvents each time so the window stays
        /// responsive. It returns only after the background task sets waitingForServer to false,
        /// either on completion or in its catch block.
        /// </summary>
        async Task WaitForServerAsync()
        {
            while (_uvm.waitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }

        public async void Execute(object parameter)
        {
            // Set before Task.Run so the wait loop sees true even if the task has not started yet.
            _uvm.waitingForServer = true;
            Boolean VerificationResult = false;

            // Not awaited, so the flag is the only completion signal. VerificationResult is
            // captured by the lambda and read once the flag clears.
            Task.Run(async () =>
            {
                try
                {
                    IRapidIdentityAPI srv = new Factory(_uvm.PluginSettings).NewServerInstance();
                    srv.Initialize(_uvm.PluginSettings);
                    var sas = srv.GetSMSAPI() as ISMSAPI;
                    // Cleared before the call and set back to true below when verification fails.
                    _uvm.SMSAuthResponse = false;
                    _uvm.ShowMobileNumber();
                    if (string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
                    {
                        _uvm.waitingForServer = true;
                        // Sign-in path: the SMS API checks the entered code for this user.
                        VerificationResult = sas.VerifyUser(_uvm.User, _uvm.SMS, _uvm.PluginSettings);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));
                        _uvm.waitingForServer = false;
                    }
                    else
                    { 
                        _uvm.waitingForServer = true;
                        // Recovery path: a step-two request carrying the SMS type name, the
                        // recovery id and the entered code is sent with the shared base URL and
                        // client from ForgotViewModelBase.
                        ForgotAuthnStepTwoRequestSMS bodySMS = new ForgotAuthnStepTwoRequestSMS() { type = AuthenticationType.SMS.ToString(), id = _uvm.PasswordRecoverid, otpCode = _uvm.SMS };
                        VerificationResult = sas.VerifyRecoveryPasswordUser(_uvm.User,  _uvm.PluginSettings, bodySMS, ForgotViewModelBase.baseurl, ForgotViewModelBase.client);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));
                        _uvm.waitingForServer = false;
                    }
                }
                
                catch (Exception)
                {
                    // VerificationResult stays false here, so after the wait the failure branch
                    // below replaces Error with FailedRetry.
                    _uvm.AuthenticationResult = (int)AuthenticationResult.Error;
                    _uvm.waitingForServer = false;
                }
               
            });


            await WaitForServerAsync();
            if (VerificationResult)
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Succeeded;
                _uvm.OnOKButtonClick();
            }
            else
            {
                // A failed attempt clears the entered code so the user types a new one.
                _uvm.SMS = string.Empty;
                _uvm.AuthenticationResult = (int)AuthenticationResult.FailedRetry;
                _uvm.SMSAuthResponse = true;
                // While any process named Narrator is running, the message is shown in a modal
                // MessageBox. Otherwise it goes to the inline UserMessage.
                if (Process.GetProcessesByName("Narrator").Length != 0)
                {
                    MessageBox.Show(SMSViewModelBase.INVALID_SMS);
                }
                else
                {
                    _uvm.UserMessage = SMSViewModelBase.INVALID_SMS;
                }
            }
        }

       
        public void ChangeCanExecute()
        {
            // Raised directly, so this throws a NullReferenceException when no handler is
            // attached.
            CanExecuteChanged(this, new EventArgs());
        }
    }

    //CANCEL
    internal class CancelCommand : ICommand
    {

        public event EventHandler CanExecuteChanged;
        private SMSViewModel _uvm;
        public CancelCommand(SMSViewModel uvm)
        {
            _uvm = uvm;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Recovery flows report FailedRetry and sign-in flows report Failed. Both then stop the
        /// forced activity timer and close through the same OnOKButtonClick used on success.
        /// </summary>
        public void Execute(object parameter)
        {
            if (!string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.FailedRetry;
            }
            else
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Failed;
            }
          
            _uvm.DisableForcedActivityTimer();
            _uvm.OnOKButtonClick();
        }


        public void ChangeCanExecute()
        {
            CanExecuteChanged(this, new EventArgs());
        }
    }


    //SEND AGAIN
    internal class SendAgainCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private SMSViewModel _uvm;
        public SendAgainCommand(SMSViewModel uvm)
        {
            _uvm = uvm;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
        async Task WaitForServerAsync()
        {
            while (_uvm.waitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }
        /// <summary>
        /// Follows the same flag-and-poll pattern as the OK command. The sign-in path asks the SMS
        /// API to send a code, and the recovery path uses the view model's own SendSMS with its
        /// Callback.
        /// </summary>
        public async void Execute(object parameter)
        {
            _uvm.waitingForServer = true;

            Boolean VerificationResult = false;

            Task.Run(async () =>
            {
                try
                {
                    IRapidIdentityAPI srv = new Factory(_uvm.PluginSettings).NewServerInstance();
                    srv.Initialize(_uvm.PluginSettings);
                    var sas = srv.GetSMSAPI() as ISMSAPI;
                    _uvm.SMSAuthResponse = false;
                    _uvm.ShowMobileNumber();
                    if (string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
                    {
                        _uvm.waitingForServer = true;
                        VerificationResult = sas.SendSMS(_uvm.User,  _uvm.PluginSettings);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));
                        _uvm.waitingForServer = false;
                    }
                    else
                    {
                        _uvm.waitingForServer = true;
                        VerificationResult = _uvm.SendSMS(_uvm.PluginSettings, _uvm.Callback);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));
                        _uvm.waitingForServer = false;
                    }
                }

                catch (Exception)
                {
                    _uvm.AuthenticationResult = (int)AuthenticationResult.Error;
                    _uvm.waitingForServer = false;
                }

            });


            await WaitForServerAsync();
            // Only failure changes state here; a successful send leaves AuthenticationResult as it
            // was.
            if (!VerificationResult)
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.FailedRetry;
                _uvm.SMSAuthResponse = true;
                // Reuses the invalid-code text and always shows it inline, without the Narrator
                // check.
                _uvm.UserMessage = SMSViewModelBase.INVALID_SMS;
            }
        }


        public void ChangeCanExecute()
        {
            CanExecuteChanged(this, new EventArgs());
        }
    }

}
