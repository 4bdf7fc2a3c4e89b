/*
 * Runs the one-time-code screen's commands. OK sets waitingForServer, runs Verify on a worker
 * thread and clears the flag when it returns. On success it records Succeeded and completes the
 * entry; otherwise it empties the code, shows INVALID_OTP and records Failed. Verify builds a
 * server from the plugin settings through the Factory. It checks a sign-in when PasswordRecoverid
 * is blank and a recovery step otherwise, passing ForgotViewModelBase's static baseurl and client
 * for the recovery step.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.OTP
{
    /// <summary>
    /// OK checks the code with the identity server (for sign-in, or for the recovery step when a
    /// recovery id is set); success completes the entry, a wrong code clears it and shows why.
    /// </summary>
    public class OTPViewModel : OTPViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            // The second lambda keeps OK disabled while no code is typed; OnButtonStateChange asks
            // the command to check it again.
            OKCommand = new Command(async () =>
            {
                waitingForServer = true;
                // Verify does not let exceptions out: a failed server call is logged and returns
                // false, so it is handled like a wrong code.
                bool verified = await Task.Run(() => Verify());
                waitingForServer = false;
                if (verified)
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    OnOKButtonClick();
                    return;
                }
                OTP = string.Empty;
                ShowErrorToUser(INVALID_OTP);
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }, () => !string.IsNullOrEmpty(OTP));
            CancelCommand = new Command(() =>
            {
                // Cancel reports Cancelled during a sign-in and FailedRetry during a recovery, and
                // then completes the entry.
                AuthenticationResult = (int)(string.IsNullOrWhiteSpace(PasswordRecoverid) ? Interfaces.AuthenticationResult.Cancelled : Interfaces.AuthenticationResult.FailedRetry);
                OnOKButtonClick();
            });
        }

        private bool Verify()
        {
            IFactory factory = new Factory(_pluginSettings);
            try
            {
                IRapidIdentityAPI server = factory.NewServerInstance();
                server.Initialize(_pluginSettings);
                // If GetOTPAPI returns something that is not an IOTPAPI, the cast gives null, the
                // next call throws, and the catch returns false.
                IOTPAPI otpAPI = server.GetOTPAPI() as IOTPAPI;
                if (string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
                    return otpAPI.VerifyUser(_user, OTP, _pluginSettings);
                }
                // The recovery request carries the recovery id, the typed code and the name of the
                // TOTP type, with defer off.
                ForgotAuthnStepTwoRequestTotp request = new ForgotAuthnStepTwoRequestTotp { type = AuthenticationType.TOTP.ToString(), id = PasswordRecoverid, otpCode = OTP, defer = false };
                return otpAPI.VerifyRecoveryPasswordUser(_user, _pluginSettings, request, ForgotViewModelBase.baseurl, ForgotViewModelBase.client);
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
            UserMessage = error;
        }
    }
}
