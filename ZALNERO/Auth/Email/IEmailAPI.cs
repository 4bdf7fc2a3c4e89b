/*
 * Declares the e-mail one-time-code calls: sending and re-sending the code, and verifying it at
 * sign-in or during password recovery.
 */
using System.Net.Http;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Email
{
    public interface IEmailAPI
    {
        bool SendEmail(IUser user, ISettings settings);

        bool VerifyUser(IUser user, string otpCode, ISettings settings);

        bool ReSendEmail(ISettings settings, string id, string m_BaseURL, HttpClient m_Client);

        bool VerifyRecoveryPasswordUser(IUser user, ISettings settings, ForgotAuthnStepTwoRequestEmail request, string Forgot_baseurl, HttpClient Forgot_client);
    }
}
