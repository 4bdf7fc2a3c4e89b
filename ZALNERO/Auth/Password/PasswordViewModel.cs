/*
 * Checks a typed password with the identity server. OK runs Verify on a worker while
 * waitingForServer is set. It then either completes with Succeeded or, on rejection, clears the
 * field, shows INVALID_PASSWORD and sets Failed without completing. Cancel completes as Cancelled.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Password
{
    /// <summary>
    /// OK checks the password with the identity server; success completes the entry, a wrong
    /// password clears it and shows why.
    /// </summary>
    public class PasswordViewModel : PasswordViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            OKCommand = new Command(async () =>
            {
                waitingForServer = true;
                bool verified = await Task.Run(() => Verify());
                waitingForServer = false;
                if (verified)
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    OnOKButtonClick();
                    return;
                }
                // Clearing the password leaves an empty field for the next try.
                Password = string.Empty;
                ShowErrorToUser(INVALID_PASSWORD);
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }, () => !string.IsNullOrEmpty(Password));
            CancelCommand = new Command(() =>
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
        }

        /// <summary>
        /// Builds a new server instance for each check. Any exception, including one from creating
        /// the server, is logged and returns false, so the user sees the same message as for a
        /// wrong password.
        /// </summary>
        private bool Verify()
        {
            IFactory factory = new Factory(_pluginSettings);
            try
            {
                IRapidIdentityAPI server = factory.NewServerInstance();
                server.Initialize(_pluginSettings);
                return (server.GetPasswordAPI() as IPasswordAPI).VerifyUser(_user, Password, _pluginSettings);
            }
            catch (Exception e)
            {
                factory.NewLogInstance().Error(e.ToString());
                return false;
            }
        }

        protected override void OnButtonStateChange()
        {
            (OKCommand as Command)?.ChangeCanExecute();
        }

        protected override void ShowErrorToUser(string error)
        {
            // The error is shown only through UserMessage.
            UserMessage = error;
        }
    }
}
