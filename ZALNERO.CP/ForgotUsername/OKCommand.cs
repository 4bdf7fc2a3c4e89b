/*
 * Drives the two-stage OK/Go button of the forgot-username flow. The first run classifies the
 * entered text and sends it to the server on a background task. Meanwhile the calling thread polls
 * the view model's waitingForServer flag. On success it shows an email or SMS message and switches
 * the button to Go. A later run, with Go enabled, records success and calls the OK-click handler.
 */
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZALNERO.ForgotUsername.CP
{
    class OKCommand : ICommand
    {
        ForgotUsernameViewModel _uvm;

        public OKCommand(ForgotUsernameViewModel uvm)
        {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Both conditions must hold, and empty input fails before CheckButtonVisibility is
            // called.
            if(_uvm.ForgotUserName.Length != 0 && _uvm.CheckButtonVisibility(_uvm.ForgotUserName))
            {
                return true;
            }
            return false;        
        }

        private async Task WaitForServerAsync()
        {
            // Polls every 100 ms and calls DoEvents on each pass, until the background task clears
            // waitingForServer on success or failure.
            while(_uvm.waitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }


        public async void Execute(object parameter)
        {
            // Once the user name has been sent, the same button (Go) returns to the login screen.
            if (_uvm.IsGoUIEnabled)
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Succeeded;
                _uvm.OnOKButtonClick();
                return;
            }
            { _uvm.waitingForServer = true; }

            // Written by the background task and read only after the wait loop ends. It stays
            // false if the call throws.
            bool Result = false;

            // Classified before the task starts, and the same value later picks which message is
            // shown.
            ResponseType InputType = _uvm.CheckInputType(_uvm.ForgotUserName);

            _ = Task.Run(async () =>
            {
                try
                {
                    IRapidIdentityAPI rapidIdentityAPI = new Factory(_uvm.PluginSettings).NewServerInstance();
                    rapidIdentityAPI.Initialize(_uvm.PluginSettings);
                    IForgotUsernameAPI forgotUsernameAPI = rapidIdentityAPI.GetForgotUsernameAPI() as IForgotUsernameAPI;
                    _uvm.waitingForServer = true;
                    Result = forgotUsernameAPI.SendUsername(_uvm.ForgotUserName, InputType, _uvm.PluginSettings);
                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                    _uvm.waitingForServer = false;
                }
                catch (Exception ex)
                {
                    ILog log = new Factory(_uvm.PluginSettings).NewLogInstance();
                    log.Trace(ex.ToString());
                    // The flag is still cleared here so the wait loop exits. Result stays false,
                    // so no message or Go state follows.
                    _uvm.AuthenticationResult = (int)AuthenticationResult.ServerConnectionError;
                    _uvm.waitingForServer = false;
                }
            });

            await WaitForServerAsync();

            if (Result)
            {
                switch (InputType)
                {
                    case ResponseType.Email:
                        { _uvm.UserMessage = "An email has been sent if any username is associated with the supplied Email Address. Please click Go button to return to the login screen."; break; }
                    case ResponseType.Sms:
                        {  _uvm.UserMessage = "An SMS has been sent if any username is associated with the supplied Phone Number. Please click Go button to return to the login screen."; break; }
                }
                _uvm.IsUIFeatureVisible = false;
                _uvm.IsGoUIEnabled = true;
            }        
        }

        public void ChangeCanExecute() 
        { 
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
