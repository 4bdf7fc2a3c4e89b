/*
 * Verifies the user through a code sent to their alternate e-mail address. SendEmail sends the
 * code, or re-sends it when a recovery id is set. OK checks the typed code, and Cancel ends the
 * entry. Success and Cancel complete through OnOKButtonClick, while a failed send or a wrong code
 * only shows a message and sets Failed, which leaves the page open for another try. Every server
 * call goes through Call, so an exception reaches callers as false.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Email
{
    /// <summary>
    /// Send Again e-mails a code to the user's alternate address; OK checks the typed code with
    /// the identity server (for sign-in, or for the recovery step when a recovery id is set).
    /// </summary>
    public class EmailViewModel : EmailViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            OKCommand = new Command(async () =>
            {
                WaitingForServer = true;
                // An empty PasswordRecoverId verifies a sign-in code. Otherwise the recovery-step
                // request carries the id and code to the static base URL and client of
                // ForgotViewModelBase.
                bool verified = await Task.Run(() => Call(api => string.IsNullOrWhiteSpace(PasswordRecoverId)
                    ? api.VerifyUser(_user, EmailCode, _pluginSettings)
                    : api.VerifyRecoveryPasswordUser(_user, _pluginSettings, new ForgotAuthnStepTwoRequestEmail { type = AuthenticationType.Email.ToString(), id = PasswordRecoverId, emailAuthCode = EmailCode }, ForgotViewModelBase.baseurl, ForgotViewModelBase.client)));
                WaitingForServer = false;
                // True after a rejected code and false after an accepted one.
                EmailAuthResponse = !verified;
                if (verified)
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    OnOKButtonClick();
                    return;
                }
                // The wrong code is cleared so that the field is empty for the next try.
                EmailCode = string.Empty;
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                ShowErrorToUser(INVALID_EMAIL, true);
            }, () => !string.IsNullOrEmpty(EmailCode));
            SendAgainCommand = new Command(async () =>
            {
                WaitingForServer = true;
                // SendEmail reports its own outcome through UserMessage and AuthenticationResult.
                await Task.Run(() => SendEmail(_pluginSettings, _callback));
                WaitingForServer = false;
            });
            CancelCommand = new Command(() =>
            {
                // Cancelling during password recovery counts as Failed, and otherwise as
                // Cancelled.
                AuthenticationResult = (int)(string.IsNullOrWhiteSpace(PasswordRecoverId) ? Interfaces.AuthenticationResult.Cancelled : Interfaces.AuthenticationResult.Failed);
                OnOKButtonClick();
            });
        }

        /// <summary>
        /// A code can go out only to a user with an alternate e-mail address.
        /// </summary>
        public override bool UserPropertiesAvailable()
        {
            // A blank or whitespace-only address counts as missing.
            if (_user != null && !string.IsNullOrWhiteSpace(_user.AlternateEmail))
            {
                return true;
            }
            // Sets the message and Failed but raises no EntryComplete.
            ShowErrorToUser("An alternate e-mail address was not found for this account.", true);
            AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            return false;
        }

        public override bool SendEmail(ISettings pluginSettings, ICallback callback)
        {
            // Stores the given settings first, so that the check and Call use them.
            ApplyPluginSettings(pluginSettings, callback);
            if (!UserPropertiesAvailable())
            {
                return false;
            }
            // The recovery path re-sends by recovery id and does not take the user.
            bool sent = Call(api => string.IsNullOrWhiteSpace(PasswordRecoverId)
                ? api.SendEmail(_user, _pluginSettings)
                : api.ReSendEmail(_pluginSettings, PasswordRecoverId, ForgotViewModelBase.baseurl, ForgotViewModelBase.client));
            if (sent)
            {
                UserMessage = "A code has been sent to " + _user.AlternateEmail;
            }
            else
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                ShowErrorToUser("Unable to send the code. Server may be unavailable.");
            }
            return sent;
        }

        /// <summary>
        /// Builds a new factory and server instance for each call. Any exception in creating the
        /// server or in the call is logged and returns false.
        /// </summary>
        private bool Call(Func<IEmailAPI, bool> call)
        {
            IFactory factory = new Factory(_pluginSettings);
            try
            {
                IRapidIdentityAPI server = factory.NewServerInstance();
                server.Initialize(_pluginSettings);
                return call(server.GetEmailAPI() as IEmailAPI);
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

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            UserMessage = error;
        }
    }
}
