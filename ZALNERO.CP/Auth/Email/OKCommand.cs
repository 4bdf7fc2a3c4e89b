/*
 * Verifies the code the user typed for the email step. Execute raises the shared WaitingForServer
 * flag and runs the server call on a worker thread. It then polls that flag until the worker
 * clears it, and reads the result the worker left in a captured local. An empty PasswordRecoverId
 * selects normal sign-in verification, while a set id selects the forgotten-password step-two
 * request. CanExecute enables the button only for codes made of digits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Email.CP
{
    internal class OKCommand : ICommand
    {
        private EmailViewModel _uvm { get; set; }

        public event EventHandler CanExecuteChanged;

        public OKCommand(EmailViewModel uvm)
        {
            this._uvm = uvm;
        }

        /// <summary>
        ///     Performs needed operations when the OK button is clicked.
        /// </summary>
        public async void Execute(object parameter)
        {
            // Set before the worker starts so that WaitForServerAsync, reached as soon as Task.Run
            // returns, cannot see false and exit before the server has answered.
            _uvm.WaitingForServer = true;

            // Written by the worker and read only after the wait; the cleared flag, not the task,
            // marks it as final.
            bool VerificationResult = false;

            // Prepare authentication at server
            _ = Task.Run(async () =>
            {
                try
                {
                    IRapidIdentityAPI api = new Factory(_uvm.PluginSettings).NewServerInstance();
                    api.Initialize(_uvm.PluginSettings);
                    IEmailAPI Email = api.GetEmailAPI() as IEmailAPI;
                    // Reset before each attempt; it is set back to true only when verification
                    // fails.
                    _uvm.EmailAuthResponse = false;

                    if (string.IsNullOrWhiteSpace(_uvm.PasswordRecoverId))
                    {
                        _uvm.WaitingForServer = true;

                        // Perform authentication request to eMail Server.
                        VerificationResult = Email.VerifyUser(_uvm.User, _uvm.EmailCode, _uvm.PluginSettings);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));

                        _uvm.WaitingForServer = false;
                    }
                    else
                    {
                        _uvm.WaitingForServer = true;

                        // Added to support forgotten password.
                        ForgotAuthnStepTwoRequestEmail authnRequest = new ForgotAuthnStepTwoRequestEmail
                        {
                            type = AuthenticationType.Email.ToString(),
                            id = _uvm.PasswordRecoverId,
                            emailAuthCode = _uvm.EmailCode
                        };
                        // Perform authentication request to eMail Server.
                        VerificationResult = Email.VerifyRecoveryPasswordUser(_uvm.User, _uvm.PluginSettings, authnRequest, ForgotViewModelBase.baseurl, ForgotViewModelBase.client);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));

                        _uvm.WaitingForServer = false;
                    }
                }
                catch (Exception e)
                {
                    // All kind of problems with the server, lets try another Authentication provider.
                    _uvm.AuthenticationResult = 9;     // Error foce to try another
                    // Clearing the flag ends the polling loop. VerificationResult stays false, so
                    // the failure branch below runs.
                    _uvm.WaitingForServer = false;
                }
            });

            // wait for server and check id user pwd
            await WaitForServerAsync();
            if (VerificationResult)
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Succeeded;
                _uvm.OnOKButtonClick();
            }
            else
            {
                // Clearing the rejected code also makes CanExecute return false for it until a new
                // code is entered.
                _uvm.EmailCode = string.Empty;
                _uvm.AuthenticationResult = (int)AuthenticationResult.Failed;
                _uvm.EmailAuthResponse = true;

                // With Narrator running the message is shown in a box, so it is read out; otherwise
                // it goes to the window's message line.
                if (System.Diagnostics.Process.GetProcessesByName("Narrator").Length != 0)
                {
                    System.Windows.MessageBox.Show(EmailViewModelBase.INVALID_EMAIL);
                }
                else
                {
                    _uvm.UserMessage = EmailViewModelBase.INVALID_EMAIL;
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            // Example: "04812" gives true, while null, "" and "48a1" give false. Only the ASCII
            // characters 0 to 9 pass the check, so other Unicode digits are rejected.
            if (_uvm.EmailCode != null)
            {
                bool result = false;

                if (_uvm.EmailCode.Length > 0)
                {
                    result = _uvm.EmailCode.All(c => c >= '0' && c <= '9');
                }

                return result;
            }

            return false;
        }

        public void ChangeCanExecute()
        {
            this.CanExecuteChanged(this, new EventArgs());
        }

        /// <summary>
        /// Polls every 100 ms and pumps UI messages through DoEvents between checks so the window
        /// keeps responding. It returns only once WaitingForServer has been set to false.
        /// </summary>
        private async Task WaitForServerAsync()
        {
            while (_uvm.WaitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }
    }
}
