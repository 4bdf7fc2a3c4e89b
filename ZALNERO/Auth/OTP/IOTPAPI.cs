/*
 * Declares the server checks of a one-time code, either for a sign-in or for a password recovery
 * step.
 */
using System.Net.Http;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.OTP
{
    public interface IOTPAPI
    {
        bool VerifyUser(IUser user, string OTP, ISettings settings);

        bool VerifyRecoveryPasswordUser(IUser user, ISettings settings, ForgotAuthnStepTwoRequestTotp request, string Forgot_baseurl, HttpClient Forgot_client);
    }
}
