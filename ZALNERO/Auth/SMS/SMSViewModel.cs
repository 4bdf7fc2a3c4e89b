/*
 * Handles the SMS step of sign-in and password recovery. Send Again and OK each go through Call,
 * which builds a fresh server connection from _pluginSettings and turns any exception into a false
 * result. While a request is out, waitingForServer is set, which hides the UI elements. A
 * non-empty PasswordRecoverid switches each request to its recovery form. Errors reach the user
 * only through UserMessage.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.SMS
{
    /// <summary>
    /// Send Again texts a code to the user; OK checks the typed code with the identity server
    /// (for sign-in, or for the recovery step when a recovery id is set).
    /// </summary>
    public class SMSViewModel : SMSViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            // OK can run only while SMS is non-empty, and OnButtonStateChange re-checks this.
            OKCommand = new Command(async () =>
            {
                waitingForServer = true;
                bool verified = await Task.Run(() => Call(api => string.IsNullOrWhiteSpace(PasswordRecoverid)
                    ? api.VerifyUser(_user, SMS, _pluginSettings)
                    : api.VerifyRecoveryPasswordUser(_user, _pluginSettings, new ForgotAuthnStepTwoRequestSMS { type = AuthenticationType.SMS.ToString(), id = PasswordRecoverid, otpCode = SMS }, ForgotViewModelBase.baseurl, ForgotViewModelBase.client)));
                waitingForServer = false;
                SMSAuthResponse = !verified;
                if (verified)
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    OnOKButtonClick();
                    return;
                }
                SMS = string.Empty;
                // This also replaces the Error result that Call sets on an exception, so a server
                // fault looks like a wrong code here.
                AuthenticationResult = (int)Interfaces.AuthenticationResult.FailedRetry;
                ShowErrorToUser(INVALID_SMS, true);
            }, () => !string.IsNullOrEmpty(SMS));
            SendAgainCommand = new Command(async () =>
            {
                waitingForServer = true;
                await Task.Run(() => SendSMS(_pluginSettings, _callback));
                waitingForServer = false;
            });
            CancelCommand = new Command(() =>
            {
                // Outside recovery, cancelling gives Failed. During recovery it gives FailedRetry
                // instead.
                AuthenticationResult = (int)(string.IsNullOrWhiteSpace(PasswordRecoverid) ? Interfaces.AuthenticationResult.Failed : Interfaces.AuthenticationResult.FailedRetry);
                OnOKButtonClick();
            });
        }

        /// <summary>
        /// Sends a code (a new one to the recovery session when a recovery id is set) and says
        /// where it went; a failure is shown and gives false.
        /// </summary>
        public override bool SendSMS(ISettings pluginSettings, ICallback callback)
        {
            // This must come before Call, because Call builds its factory from _pluginSettings.
            ApplyPluginSettings(pluginSettings, callback);
            bool sent = Call(api => string.IsNullOrWhiteSpace(PasswordRecoverid)
                ? api.SendSMS(_user, _pluginSettings)
                : api.ReSendSMS(_pluginSettings, PasswordRecoverid, ForgotViewModelBase.baseurl, ForgotViewModelBase.client));
            if (sent)
            {
                ShowMobileNumber();
            }
            else
            {
                // This overwrites the Error result that Call sets. For example, a thrown exception
                // sets Error, Call returns false, and the result ends as Failed.
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                ShowErrorToUser("Unable to send the code. Server may be unavailable.");
            }
            return sent;
        }

        /// <summary>
        /// Each call creates a new factory and a new server instance. A rejected code and a thrown
        /// exception both come back as false, and only AuthenticationResult tells them apart.
        /// </summary>
        private bool Call(Func<ISMSAPI, bool> call)
        {
            IFactory factory = new Factory(_pluginSettings);
            try
            {
                IRapidIdentityAPI server = factory.NewServerInstance();
                server.Initialize(_pluginSettings);
                return call(server.GetSMSAPI() as ISMSAPI);
            }
            catch (Exception e)
            {
                factory.NewLogInstance().Error(e.ToString());
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Error;
                return false;
            }
        }

        protected override void OnButtonStateChange()
        {
            (OKCommand as Command)?.ChangeCanExecute();
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            // The AuthFailedError flag has no effect here, so every message goes to the same
            // place.
            UserMessage = error;
        }
    }
}
