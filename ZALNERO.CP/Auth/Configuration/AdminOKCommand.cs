/*
 * Runs the admin OK button of an admin login view model. The button is enabled only when the admin
 * name and the password are both filled in. Pressing it verifies the credentials against the
 * server on a background task. Meanwhile the UI thread polls the view model's shared
 * waitingForServer flag until the task clears it. Both outcomes clear the entered fields, and the
 * view model's verification-complete handler decides the final result. Errors go to a message box
 * when a Narrator process is running, and otherwise to UserMessage.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


namespace ZALNERO.Auth.Configuration.CP
{
   class AdminOKCommand : ICommand
   {
      public event System.EventHandler CanExecuteChanged;
      private AdminloginViewModel _uvm;

      public AdminOKCommand(AdminloginViewModel uvm)
      {
         _uvm = uvm;
      }
      /// <summary>
      /// A null string and an empty string both disable the button; for example, a name of "admin"
      /// with an empty password returns false.
      /// </summary>
      public bool CanExecute(object parameter)
      {
         bool retval = false;

         if (_uvm.Adminname != null && _uvm.Password != null
                        && _uvm.Adminname.Length > 0 && _uvm.Password.Length > 0)
         {
            retval = true;
         }
         return retval;
      }

      /// <summary>
      /// Loops on the UI thread until the background task clears waitingForServer, pumping pending
      /// UI events and yielding 100 ms on each pass so the window stays responsive.
      /// </summary>
      private async Task WaitForServerAsync()
      {
         while (_uvm.waitingForServer)
         {
            _uvm.DoEvents();
            await Task.Delay(100);
         }
      }
      public async void Execute(object parameter)
      {

         _uvm.waitingForServer = true;
         // The background task writes this flag, and it is read only after the wait loop has
         // ended.
         bool VerificationResult = false;
         ZALNERO.Interfaces.IRapidIdentityAPI rIApi = new RapidIdentityAPI.Factory(_uvm.PluginSettings).NewServerInstance();
         rIApi.Initialize(_uvm.PluginSettings);
         IAdminConfigurationAPI adminAPI = rIApi.GetConfigAPI() as IAdminConfigurationAPI;
         _uvm.AdminAuthResponse = false;
         Task.Run(async () =>
         {
            try
            {
               _uvm.waitingForServer = true;
               _uvm.User.SessionAccount.SetSettingAsString("useridentity", "username", _uvm.Adminname);

               VerificationResult = adminAPI.VerifyAdmin(_uvm.User, _uvm.PluginSettings, _uvm.Password);
               await Task.Delay(System.TimeSpan.FromMilliseconds(10));

               _uvm.waitingForServer = false;
            }
            catch (System.Exception)
            {
               // Clearing the flag here as well ends the wait loop after a throw;
               // VerificationResult stays false, so the failure branch below runs.
               _uvm.AuthenticationResult = 9;
               _uvm.waitingForServer = false;
            }
         });
         await WaitForServerAsync();
         if (VerificationResult)
         {
            _uvm.UserMessage = string.Empty;
            _uvm.Password = string.Empty;
            _uvm.Adminname = string.Empty;
            // The fields are cleared before this call, whatever it returns.
            if (_uvm.OnAdminVerificationCompleteButtonclick())
            {
               _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
               _uvm.OnOKButtonClick();
            }
            else
            {
               _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
               _uvm.Password = string.Empty;
               _uvm.Adminname = string.Empty;
               string errorMsgString = "HideFastUserSwitching Configuration Failed, Please connect to your Administrator";
               if (Process.GetProcessesByName("Narrator").Length > 0)
               {
                  MessageBox.Show(errorMsgString);
               }
               else
               {
                  _uvm.UserMessage = errorMsgString;
               }
            }
         }
         else
         {
            _uvm.Password = string.Empty;
            _uvm.Adminname = string.Empty;
            string errorMessageString = "Username or Password is incorrect.";
            // If narrator process is on then only show pop up
            if (Process.GetProcessesByName("Narrator").Length > 0)
            {
               MessageBox.Show(errorMessageString);
            }
            else
            {
               _uvm.UserMessage = errorMessageString;
            }
            _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
         }
      }

      public void ChangeCanExecute()
      {
         CanExecuteChanged(this, new System.EventArgs());
      }
   }
}
