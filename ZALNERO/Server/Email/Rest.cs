/*
 * Calls a REST identity service over HTTP to start and check email one-time-code verification and
 * to advance a password-recovery flow. SendEmail and VerifyUser get their client and URL from
 * APISecurity.GetServerFromURI, post a small JSON body and return the success flag from an
 * EmailResult; VerifyUser also hands the returned claim to APISecurity.AddClaim.
 * VerifyRecoveryPasswordUser and ReSendEmail instead use a base URL and HttpClient supplied by the
 * caller and post to the shared authn endpoint. VerifyRecoveryPasswordUser reads the response type
 * and records the next step's state in the user's session settings under the "useridentity"
 * section. Every POST blocks on .Result.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Text;

using ZALNERO.RapidIdentityAPI;

using ZALNERO.Interfaces;
using ZALNERO.Forgot;
using Newtonsoft.Json;
using ZALNERO.Auth.Email;

namespace ZALNERO.Server.Email
{
    /// <summary>
    /// Request body that asks the authn endpoint to resend the email code for the flow named by id.
    /// The lower-case property names are what Json.NET writes as the JSON keys.
    /// </summary>
    class ReSendEmail
    {
        public string id { get; set; }
        public string type { get; set; }
        public bool resendEmail { get; set; }
    }

    /// <summary>
    /// Request body for the email init endpoint; target carries the user's UserID.
    /// </summary>
    class SendEmail
    {
        public string target { get; set; }
    }

    /// <summary>
    /// Request body for the email verify endpoint: the user's UserID plus the code they entered.
    /// </summary>
    class VerifyEmail
    {
        public string target { get; set; }
        public string otp { get; set; }
    }

    /// <summary>
    /// Response shape read by SendEmail and VerifyUser; claim is used only by VerifyUser, and only
    /// when success is true.
    /// </summary>
    class EmailResult
    {
        public bool success { get; set; }
        public string claim { get; set; }
    }

    public class Rest : IEmailAPI
    {
        /// <summary>
        /// Returns true only when the POST completes with a 2xx status and the body's success field
        /// is true. Any other outcome returns false and goes to APISecurity.LogInvalidResponse,
        /// including a null result after a caught exception.
        /// </summary>
        public bool SendEmail(IUser user, ISettings settings)
        {
            bool bReturn = false;

            Uri url = null;
            HttpClient m_Client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/email/init", out url);
            // The using block disposes the client from GetServerFromURI when the method ends, so
            // this method owns that client.
            using (m_Client)
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(new SendEmail()
                {
                    target = user.UserID
                })
                , Encoding.UTF8, "application/json");

                HttpResponseMessage result = null;
                // The exception filter below catches only exceptions with a non-blank message; any
                // other exception leaves the method. On a caught exception result stays null, so
                // the else branch logs it as an invalid response.
                try
                {
                    result = m_Client.PostAsync(url, content).Result;
                }
                catch (Exception e) when (string.IsNullOrWhiteSpace(e.Message) == false)
                {
                    new Factory(settings).NewLogInstance().Trace(e.ToString());
                }

                if ((result != null) && (result.IsSuccessStatusCode == true))
                {
                    // A 2xx reply whose body says success false still makes the method return
                    // false.
                    EmailResult val = JsonConvert.DeserializeObject<EmailResult>(result.Content.ReadAsStringAsync().Result);
                    bReturn = val.success;
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, result);
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Same request pattern as SendEmail, but the URL carries claim=true and the body adds the
        /// entered code. On success the response's claim is passed to APISecurity.AddClaim for this
        /// user.
        /// </summary>
        public bool VerifyUser(IUser user, string otpCode, ISettings settings)
        {
            bool bReturn = false;

            Uri url = null;
            HttpClient m_Client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/email/verify?claim=true", out url);
            using (m_Client)
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(new VerifyEmail()
                {
                    target = user.UserID,
                    otp = otpCode
                })
                , Encoding.UTF8, "application/json");

                HttpResponseMessage result = null;
                try
                {
                    result = m_Client.PostAsync(url, content).Result;
                }
                catch (Exception e) when (string.IsNullOrWhiteSpace(e.Message) == false)
                {
                    new Factory(settings).NewLogInstance().Trace(e.ToString());
                }

                if (result != null && result.IsSuccessStatusCode == true)
                {
                    EmailResult val = JsonConvert.DeserializeObject<EmailResult>(result.Content.ReadAsStringAsync().Result);
                    bReturn = val.success;
                    // The claim is added only after a successful verification, never on failure.
                    if (bReturn == true)
                        APISecurity.AddClaim(user, val.claim);
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, result);
                }
            }

            return bReturn;
        }


        /// <summary>
        /// Posts the caller's request to the authn endpoint with the caller's client, which is not
        /// disposed here. On a 2xx reply with a non-blank body, the response type chooses which
        /// session settings to write. Returns true for the handled step types and false for error,
        /// a failed status, a blank body or an unrecognised type. Example: type "Email" is
        /// lower-cased to "email", parses to AuthenticationType.email, and sets ismfaforgotinqueue
        /// and mfapasswordrecover to true and mfaauthtype to "email".
        /// </summary>
        public bool VerifyRecoveryPasswordUser(IUser user, ISettings settings, ForgotAuthnStepTwoRequestEmail request,string Forgot_baseurl, HttpClient Forgot_client)
        {
            bool returnValue = false;
            HttpResponseMessage step2ResultTemp = null;
            ForgotAuthnStepTwoResponse bodyResponse = null;
            ILog log = new Factory(settings).NewLogInstance();
            // The path is joined by plain string concatenation, so Forgot_baseurl must have no
            // trailing slash or the path gets a doubled slash.
            Uri step2MfaUrl = new Uri(Forgot_baseurl + "/api/rest/authn");
            StringContent step2MFAContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // This catch takes every exception and only traces it. step2ResultTemp then stays null
            // and the method returns false.
            try
            {
                step2ResultTemp = Forgot_client.PostAsync(step2MfaUrl, step2MFAContent).Result;
            }
            catch (Exception ex)
            {
                log.Trace(ex.ToString());
            }

            if ((step2ResultTemp != null) && (step2ResultTemp.IsSuccessStatusCode == true))
            {
                string bodyResponseContent = step2ResultTemp.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(bodyResponseContent) == false)
                {
                    // Starts as none so that a failed parse still reaches the switch with a
                    // defined value, which falls to the default branch.
                    AuthenticationType enumValue = AuthenticationType.none;
                    bodyResponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(bodyResponseContent, new JsonSerializerSettings()
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore,
                    });
                    // Enum.Parse is called without ignoreCase, so the type is lower-cased to match
                    // the lower-case member names. A null type stays null and makes Enum.Parse throw
                    // below.
                    string authTypeName = bodyResponse.type?.ToLower();
                    try
                    {
                        enumValue = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), authTypeName);

                    }
                    catch (Exception ex)
                    {
                        // After a parse failure enumValue is still none, and the switch below
                        // returns false through its default branch.
                        returnValue = false;
                        log.Trace(ex.ToString());
                    }
                    switch (enumValue)
                    {
                        case AuthenticationType.error:
                            returnValue = false;
                            break;
                            
                        // The accesscode, alert, email and oath cases write the same three
                        // settings and differ only in the mfaauthtype value stored.
                        case AuthenticationType.accesscode:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.accesscode.ToString());
                            returnValue = true;
                            break;

                        case AuthenticationType.alert:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.alert.ToString());
                            returnValue = true;
                            break;

                        case AuthenticationType.challenge:
                            ForgotAuthnStepOneResponse bodyResponseChallanges = null;
                            // The same body is read again and parsed as ForgotAuthnStepOneResponse
                            // to reach id and step.challenges, which are stored as a JSON string.
                            bodyResponseChallanges = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(step2ResultTemp.Content.ReadAsStringAsync().Result);
                            user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(bodyResponseChallanges.step.challenges));
                            user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", bodyResponseChallanges.id);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.challenge.ToString());
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            returnValue = true;
                            break;

                        case AuthenticationType.email:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.email.ToString());
                            returnValue = true;
                            break;

                        case AuthenticationType.knowledgebase:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.knowledgebase.ToString());
                            ForgotAuthnStepOneResponse bodyResponseKBA = null;
                            // After the same three flags as the simpler cases, the body is parsed
                            // again as a step-one response to store its type, step type and
                            // challenge questions.
                            bodyResponseKBA = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(step2ResultTemp.Content.ReadAsStringAsync().Result);
                            user.SessionAccount.SetSettingAsString("useridentity", "type", bodyResponseKBA.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "steptype", bodyResponseKBA.step.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(bodyResponseKBA.step.challengeQuestions));

                            returnValue = true;
                            break;

                        case AuthenticationType.oath:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.oath.ToString());
                            returnValue = true;
                            break;

                        // The token ends the MFA queue: both flags are set to false and the
                        // recovery token from the step-two response is saved for the reset.
                        case AuthenticationType.recoverytoken:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", bodyResponse.recoveryToken);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.recoverytoken.ToString());
                            returnValue = true;
                            break;

                        // Stores the agreement details as a serialized UserAgreementAuthn with
                        // read set to false and clears mfaauthtype to an empty string. It does not
                        // change ismfaforgotinqueue or mfapasswordrecover.
                        case AuthenticationType.forgotpolicyagreement:
                            {
                                user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", AuthenticationType.forgotpolicyagreement.ToString());
                                user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", bodyResponse.id);
                                user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", bodyResponse.agreementRequired);
                                user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", true);
                                UserAgreementAuthn val = new UserAgreementAuthn()
                                {
                                    id = bodyResponse.id,
                                    title = bodyResponse.title,
                                    agreementMessage = bodyResponse.agreementMessage,
                                    agreementRequired = bodyResponse.agreementRequired,
                                    body = bodyResponse.body,
                                    read = false
                                };
                                user.SessionAccount.SetSettingAsString("useridentity", "useragreementauthn", JsonConvert.SerializeObject(val));

                                user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", "");
                                returnValue = true;
                            }

                            break;
                        // Reached by none after a failed parse and by any member without a case;
                        // returnValue stays false.
                        default:
                            
                            break;

                    }
                }
                else
                {
                    // A 2xx reply with an empty or whitespace body counts as failure.
                    returnValue = false;
                }

            }
            else
            {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Posts a resend request of type "email" for the given flow id with the caller's client,
        /// which is not disposed here. Any 2xx status returns true, and the body's content does not
        /// affect the result.
        /// </summary>
        public bool ReSendEmail(ISettings settings, string id, string m_BaseURL, System.Net.Http.HttpClient m_Client)
        {
            bool bReturn = false;

            Uri url = new Uri(m_BaseURL + "/api/rest/authn");
            StringContent content = new StringContent(JsonConvert.SerializeObject(new ReSendEmail()
            {
                type = "email",
                resendEmail = true,
                id = id
            })
            , Encoding.UTF8, "application/json");

            HttpResponseMessage result = null;
            try
            {
                result = m_Client.PostAsync(url, content).Result;
            }
            catch (Exception e)
            {
                // This catch has no filter, and unlike SendEmail a failure here is only traced and
                // not passed to LogInvalidResponse.
                new Factory(settings).NewLogInstance().Trace(e.ToString());
            }

            if (result != null && result.IsSuccessStatusCode)
            {
                var responseString = result.Content.ReadAsStringAsync().Result;
                bReturn = true;
            }

            return bReturn;
        }

    }
}
