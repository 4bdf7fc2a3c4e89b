/*
 * Declares the server calls for a user agreement: fetching it by id, and reporting whether the
 * user accepted it, at sign-in or during password recovery.
 */
using System.Net.Http;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Agreement
{
    public interface IAgreementAPI
    {
        UserAgreementAuthn GetUserAgreement(IUser user, ISettings settings, string userAgreementID);

        bool VerifyUserAgreement(IUser user, ISettings settings, string userAgreementID, bool accepted);

        bool VerifyUserAgreementPasswordRecovery(IUser user, ISettings settings, string Forgot_baseurl, HttpClient Forgot_client, string userAgreementID, bool accepted);
    }
}
