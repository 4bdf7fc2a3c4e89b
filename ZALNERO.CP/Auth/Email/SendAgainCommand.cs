using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Email.CP
{
    /// <summary>
    /// Command behind the SEND AGAIN button. It is always enabled and asks the server to send a new
    /// code.
    /// </summary>
    internal class SendAgainCommand : ICommand
    {
        private EmailViewModel _uvm { get; set; }

        public event EventHandler CanExecuteChanged;

        public SendAgainCommand(EmailViewModel uvm)
        {
            this._uvm = uvm;
        }

        /// <summary>
        ///     Performs needed operations when the SEND AGAIN button is clicked.
        /// </summary>
        public async void Execute(object parameter)
        {
            // Stays false if the send request throws, and is read after the wait loop.
            bool VerificationResult = false;

            // Prepare authentication at server
            Task serverTask = Task.Run(async () =>
            {
                IRapidIdentityAPI api = new Factory(_uvm.PluginSettings).NewServerInstance();
                api.Initialize(_uvm.PluginSettings);
                IEmailAPI Email = api.GetEmailAPI() as IEmailAPI;
                _uvm.EmailAuthResponse = false;

                _uvm.UserPropertiesAvailable();

                try
                {
                    // Sign-in sends through the e-mail API. Recovery sends through the view
                    // model's SendEmail with its Callback.
                    if (string.IsNullOrWhiteSpace(_uvm.PasswordRecoverId))
                    {
                        _uvm.WaitingForServer = true;

                        // Perform authentication request to eMail Server.
                        VerificationResult = Email.SendEmail(_uvm.User, _uvm.PluginSettings);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));

                        _uvm.WaitingForServer = false;
                    }
                    else
                    {
                        _uvm.WaitingForServer = true;

                        // Added to support forgotten password.
                        // Perform authentication request to eMail Server.
                        VerificationResult = _uvm.SendEmail(_uvm.PluginSettings, _uvm.Callback);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));

                        _uvm.WaitingForServer = false;
                    }
                }
                catch (Exception e)
                {
                    // All kind of problems with the server, lets try another Authentication provider.
                    _uvm.AuthenticationResult = 9;     // Error foce to try another
                    _uvm.WaitingForServer = false;
                }
            });

            // wait for server and check information
            await Task.WhenAny(serverTask);
            await WaitForServerAsync();

            // wait for server and check id user pwd
            if (!VerificationResult)
            {
                // On failure the on-screen message is shown without a Narrator check, and the
                // entered code is left as it is.
                _uvm.AuthenticationResult = (int)AuthenticationResult.Failed;
                _uvm.EmailAuthResponse = true;
                _uvm.UserMessage = EmailViewModelBase.INVALID_EMAIL;
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void ChangeCanExecute()
        {
            this.CanExecuteChanged(this, new EventArgs());
        }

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
