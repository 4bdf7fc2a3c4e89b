/*
 * Declares the SMS one-time-code contract: send a code at registration, verify it, resend it, and
 * verify a password-recovery step, each returning a bool.
 */
using System.Net.Http;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.SMS
{
    public interface ISMSAPI
    {
        //For Registration
        bool SendSMS(IUser user, ISettings settings);

        //For authentication
        bool VerifyUser(IUser user, string otpCode, ISettings settings);

        //For re sending OTP
        bool ReSendSMS(ISettings settings, string id, string m_BaseURL, HttpClient m_Client);

        /// <summary>
        /// Like ReSendSMS, the caller supplies the base URL and HttpClient here.
        /// </summary>
        bool VerifyRecoveryPasswordUser(IUser user, ISettings settings, ForgotAuthnStepTwoRequestSMS request, string Forgot_baseurl, HttpClient Forgot_client);
    }
}
