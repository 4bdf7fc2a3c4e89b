/*
 * Posts SMS one-time-password requests to a REST authentication server and turns its JSON replies
 * into booleans and session settings. SendSMS asks the server to send a code to the user's ID.
 * VerifyUser checks the code the user entered and, on success, stores the claim the server returns
 * through APISecurity.AddClaim. These two get their HttpClient and endpoint from
 * APISecurity.GetServerFromURI and dispose it afterwards, while the password-recovery methods use
 * a base URL and HttpClient passed in by the caller and leave them open.
 * VerifyRecoveryPasswordUser reads which authentication step comes next and records it in the
 * user's "useridentity" session settings, and ReSendSMS asks for a fresh SMS within an existing
 * transaction.
 */
using ZALNERO.Auth.SMS;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace ZALNERO.Server.SMS
{
    /// <summary>
    /// Request body for the SMS init call; Json.NET writes the property name as declared, so the
    /// JSON key is target.
    /// </summary>
    class SendSMS
    {
        public string target { get; set; }
    }

    /// <summary>
    /// Body for the SMS check: target carries the user ID and otp the code the user typed.
    /// </summary>
    class VerifySMS
    {
        public string target { get; set; }
        public string otp { get; set; }
    }

    /// <summary>
    /// Reply shape for both the init and check calls; claim is read only by VerifyUser and only
    /// when success is true.
    /// </summary>
    class SMSResult
    {
        public bool success { get; set; }
        public string claim { get; set; }
    }

    /// <summary>
    /// Body for resending an SMS within an existing transaction identified by id; ReSendSMS always
    /// sets type to sms and forceNewAuthz to true.
    /// </summary>
    class ReSendSMS
    {
        public string id { get; set; }
        public string type { get; set; }
        public bool forceNewAuthz { get; set; }
    }

    /// <summary>
    /// Implementation of SMS.
    /// </summary>
    public class Rest : ISMSAPI
    {
        /// <summary>
        /// Returns the success flag from the server's reply, or false when the post throws, the
        /// status is not a success or the server reports failure. The call blocks on .Result, so
        /// the calling thread waits for the whole HTTP round trip.
        /// </summary>
        public bool SendSMS(IUser user, ISettings settings)
        {
            bool sendsms = false;
            // The client is disposed when the using block ends, so each call builds and drops its
            // own.
            using (var client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/sms/init", out Uri endPoint))
            {
                var sendSMS = new SendSMS { target = user.UserID };
                var content = new StringContent(JsonConvert.SerializeObject(sendSMS), Encoding.UTF8, "application/json");

                HttpResponseMessage response = null;
                // Exceptions whose message is empty or whitespace fail the filter and propagate to
                // the caller; all others are traced and leave response null.
                try
                {
                    response = client.PostAsync(endPoint, content).Result;
                }
                catch (Exception ex) when (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                // A null response from a thrown post and a non-success status both go to
                // LogInvalidResponse, which may therefore receive null.
                if (response != null && response.IsSuccessStatusCode)
                {
                    // Deserialization runs outside the try, so a body Json.NET cannot read throws
                    // to the caller.
                    sendsms = JsonConvert.DeserializeObject<SMSResult>(response.Content.ReadAsStringAsync().Result).success;
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }

            return sendsms;
        }

        /// <summary>
        /// Follows the same request pattern as SendSMS but posts the code to the check endpoint
        /// with claim=true in the query. The result is true only when the status is a success and
        /// the reply's success flag is true.
        /// </summary>
        public bool VerifyUser(IUser user, string otpCode, ISettings settings)
        {
            bool result = false;
            using (var client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/sms?claim=true", out Uri endPoint))
            {
                var verifySMS = new VerifySMS { target = user.UserID, otp = otpCode };
                var content = new StringContent(JsonConvert.SerializeObject(verifySMS), Encoding.UTF8, "application/json");

                HttpResponseMessage response = null;
                try
                {
                    response = client.PostAsync(endPoint, content).Result;
                }
                catch (Exception ex) when (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    var sms = JsonConvert.DeserializeObject<SMSResult>(response.Content.ReadAsStringAsync().Result);

                    result = sms.success;

                    // The claim is added only on success, so a failed check leaves the user's
                    // claims unchanged.
                    if (result)
                        APISecurity.AddClaim(user, sms.claim);

                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }

            return result;
        }

        /// <summary>
        /// Posts the caller's step-two recovery request to /api/rest/authn and stores what the next
        /// step needs in the user's session. Returns true when the reply's type maps to a case that
        /// returns; returns false on a thrown post, a non-success status, an empty body, an
        /// unparseable type, or a type with no returning case, such as truefasms.
        /// </summary>
        public bool VerifyRecoveryPasswordUser(IUser user, ISettings settings, ForgotAuthnStepTwoRequestSMS request, string Forgot_baseurl, HttpClient Forgot_client)
        {
            bool result = false;

            HttpResponseMessage response = null;
            ForgotAuthnStepTwoResponse stepTwoResponse = null;

            var URL = new Uri(Forgot_baseurl + "/api/rest/authn");

            var bodyData = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            // This catch takes every exception, unlike the filtered catches in SendSMS and
            // VerifyUser. The caller owns Forgot_client; this method neither creates nor disposes
            // it.
            try
            {
                response = Forgot_client.PostAsync(URL, bodyData).Result;
            }
            catch (Exception ex)
            {
                new Factory(settings).NewLogInstance().Trace(ex.ToString());
            }

            //check response based on authn types
            if (response != null && response.IsSuccessStatusCode)
            {
                var stringResult = response.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    // question is a default that no case below handles, so when parsing fails the
                    // switch matches nothing and the method returns false.
                    AuthenticationType type = AuthenticationType.question;
                    // TypeNameHandling.None stops Json.NET from creating types named inside the
                    // reply; NullValueHandling.Ignore leaves properties at their defaults where
                    // the JSON holds null.
                    stepTwoResponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(stringResult, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore });
                    // Enum.Parse is case-sensitive, so the reply type is parsed as sent: members
                    // spelled with capitals such as recoveryTokenAuthn must match it exactly.
                    var responsetype = stepTwoResponse.type;

                    try
                    {
                        type = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), responsetype);
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        new Factory(settings).NewLogInstance().Trace(ex.ToString());
                    }

                    // Each case that returns writes its settings and then returns true at once, so
                    // the final return is reached only by unhandled types.
                    switch (type)
                    {
                        case AuthenticationType.truefasms:
                            break;
                        case AuthenticationType.truefaotp:
                            // The truefaotp, emailotp, voiceotp, openquestion and captcha cases
                            // all set both flags to true and store the enum name under
                            // mfaauthtype; of these, only captcha also keeps data from the body.
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.truefaotp.ToString());
                            return true;
                        case AuthenticationType.emailotp: //user need to provide email OTP
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.emailotp.ToString());
                            return true;
                        case AuthenticationType.smsotp:
                            ForgotAuthnStepOneResponse smsStepOneResponse = null;
                            // The same body is parsed again as a step-one reply to read the
                            // transaction id and the challenge list, which is stored as JSON text.
                            smsStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
                            user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(smsStepOneResponse.step.challenges));
                            user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", smsStepOneResponse.id);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.smsotp.ToString());
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            return true;
                        case AuthenticationType.voiceotp:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.voiceotp.ToString());
                            return true;
                        case AuthenticationType.captcha:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.captcha.ToString());
                            ForgotAuthnStepOneResponse dataCaptchaStepOneResponse = null;
                            dataCaptchaStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
                            // captcha also keeps the reply type, the step type and the challenge
                            // questions, the last under the key challangequestions as written.
                            user.SessionAccount.SetSettingAsString("useridentity", "type", dataCaptchaStepOneResponse.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "steptype", dataCaptchaStepOneResponse.step.type);
                            user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(dataCaptchaStepOneResponse.step.challengeQuestions));
                            return true;
                        case AuthenticationType.openquestion:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.openquestion.ToString());
                            return true;
                        case AuthenticationType.recoveryTokenAuthn:
                            // For a recovery token both flags are set to false and the token from
                            // the step-two reply is stored.
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", stepTwoResponse.recoveryToken);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.recoveryTokenAuthn.ToString());
                            return true;
                        // The policy-agreement case sets its own flags instead of the pair used
                        // above. It copies the agreement fields into a UserAgreementAuthn marked
                        // unread and sets mfaauthtype to an empty string.
                        case AuthenticationType.forgotPolicyAgreement:
                            user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", AuthenticationType.forgotPolicyAgreement.ToString());
                            user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", stepTwoResponse.id);
                            user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", stepTwoResponse.agreementRequired);
                            user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", true);
                            var useragreementauthn = new UserAgreementAuthn
                            {
                                id = stepTwoResponse.id,
                                title = stepTwoResponse.title,
                                agreementMessage = stepTwoResponse.agreementMessage,
                                agreementRequired = stepTwoResponse.agreementRequired,
                                body = stepTwoResponse.body,
                                read = false
                            };

                            user.SessionAccount.SetSettingAsString("useridentity", "useragreementauthn", JsonConvert.SerializeObject(useragreementauthn));
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", "");
                            return true;
                    }
                }
                else
                {
                    // A success status with an empty or whitespace body also yields false.
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Asks the server for a new SMS for the transaction id, posting to the same
        /// /api/rest/authn route as the recovery step with the caller's client. Any success status
        /// returns true, so the result depends on the status code alone.
        /// </summary>
        public bool ReSendSMS(ISettings settings, string id, string m_BaseURL, HttpClient m_Client)
        {
            bool result = false;

            var URL = new Uri(m_BaseURL + "/api/rest/authn");

            var pdata = new ReSendSMS { type = "sms", forceNewAuthz = true, id = id };
            string jsonString = JsonConvert.SerializeObject(pdata);
            var data = new StringContent(jsonString, Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;
            // Any exception is traced and leaves response null, which gives false.
            try
            {
                response = m_Client.PostAsync(URL, data).Result;
            }
            catch (Exception ex)
            {
                new Factory(settings).NewLogInstance().Trace(ex.ToString());
            }

            //check response based on authn types
            if (response != null && response.IsSuccessStatusCode)
            {
                var stringResult = response.Content.ReadAsStringAsync().Result;
                result = true;
            }

            return result;
        }
    }
}
