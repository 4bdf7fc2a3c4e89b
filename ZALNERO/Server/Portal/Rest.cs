/*
 * Runs portal challenge-question authentication and the challenge step of password recovery
 * against a remote identity service's REST endpoints. Each method serializes a request object to
 * JSON, POSTs it synchronously and deserializes the reply into the small classes declared here or
 * into the Forgot types. A successful answer check attaches the returned claim to the user through
 * APISecurity. Password recovery instead records the next required step in the user's session
 * account settings under "useridentity", where later recovery steps read it. The logger and
 * factory fields are built from the settings passed to a call and are overwritten by later calls.
 */
using ZALNERO.Auth.Portal;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace ZALNERO.Server.Portal
{
    //request challenge questions to authenticate user
    internal class RequestChallengeQuestions
    {
        //the user's username to resolve users container
        public string target { get; set; }
    }

    /// <summary>
    /// Reply body of the answer-verification POST; claim is only used when success is true.
    /// </summary>
    internal class ResponseChallengeQuestionsAnswer
    {
        //verifier of answer submission
        public bool success { get; set; }
        //JWT auth token
        public string claim { get; set; }
    }

    /// <summary>
    /// Request body of the answer-verification POST; the lower-case property names become the JSON
    /// keys the service receives.
    /// </summary>
    internal class RequestChallengeQuestionsAnswer
    {
        //the user's username to resolve users container
        public string target { get; set; }
        //list of challenge questions and the user given answer.
        public List<ZALNERO.Forgot.QuestionsAndAnswer> challenges { get; set; }
    }

    /// <summary>
    /// Reply body of the init POST; its questions list is copied into the List_Challenge_Question
    /// result.
    /// </summary>
    internal class ResponseChallengeQuestions
    {
        //default string match to list_challenge_question.
        public List<string> questions { get; set; }
    }

    //implements the IPortalAPI interface in core.
    public class Rest : IPortalAPI
    {
        /// <summary>
        /// Logger for tracing failures; it is null until a method builds it from the settings of
        /// its own call.
        /// </summary>
        private ILog _log;
        /// <summary>
        /// Factory that produces _log; it is rebuilt from the settings of whichever call last
        /// needed logging.
        /// </summary>
        private IFactory f;

        /// <summary>
        /// Returns a result with success true and the service's question list only on a 2xx reply.
        /// On a caught request error, a non-2xx reply or no reply it logs through APISecurity and
        /// returns null, so callers must check for null rather than for success false.
        /// </summary>
        public List_Challenge_Question GetChallengeQuestions(IUser user, ISettings settings)
        {
            // Stays null on every failure path; only the success branch replaces it.
            List_Challenge_Question retVal = null;

            // create a client
            using (HttpClient client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/portalchallenge/init", out var baseuri))
            {
                // Only the user's ID is sent; the service uses it to resolve the account.
                var request = new RequestChallengeQuestions
                {
                    target = user.UserID
                };
                //wrap a json request in an HttpContent variable.
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                //Send the http request message via POST
                HttpResponseMessage response = null;

                try
                {
                    // .Result blocks the calling thread until the POST finishes. The filter below
                    // catches only exceptions with a non-blank message; any other exception
                    // propagates out of the method. After a caught error response stays null, and
                    // the else branch logs it.
                    response = client.PostAsync(baseuri, content).Result;
                }
                catch (System.Exception e) when (!string.IsNullOrWhiteSpace(e.Message))
                {
                    // The logger is built only on this error path, from this call's settings, and
                    // stored in the shared fields.
                    f = new Factory(settings);
                    _log = f.NewLogInstance();
                    _log.Trace(e.ToString());
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    // The body is read synchronously and mapped onto ResponseChallengeQuestions,
                    // so its questions key must match the service's JSON.
                    var profile = JsonConvert.DeserializeObject<ResponseChallengeQuestions>(response.Content.ReadAsStringAsync().Result);

                    retVal = new List_Challenge_Question
                    {
                        success = true,
                        questions = profile.questions
                    };
                }
                else
                {
                    // Reached both for a non-2xx status and when the POST threw, in which case
                    // response is null.
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the service's success flag for the submitted answers. Only when the reply is 2xx
        /// and success is true is the returned claim attached to the user with
        /// APISecurity.AddClaim. A caught error, a non-2xx reply or success false all give false.
        /// </summary>
        public bool VerifyChallengeResponse(IUser user, List<ZALNERO.Forgot.QuestionsAndAnswer> challenges, ISettings settings)
        {
            // The logger is created up front here because both the catch and the non-2xx branch
            // trace through it.
            f = new Factory(settings);
            _log = f.NewLogInstance();
            
            bool success = false;
            // create a client
            using (HttpClient client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/portalchallenge?claim=true", out var baseuri))
            {
                //create a request object of challenge questions and the associated target account.
                var request = new RequestChallengeQuestionsAnswer
                {
                    target = user.UserID,
                    challenges = challenges
                };

                //wrap a json request in an HttpContent variable.
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                //Send the http request message via POST
                HttpResponseMessage response = null;

                try
                {
                    response = client.PostAsync(baseuri, content).Result;
                }
                catch (System.Exception e) when (!string.IsNullOrWhiteSpace(e.Message))
                {
                    _log.Trace(e.ToString());
                }

                // A null response means the POST threw and was caught above; the outer else
                // handles it.
                if (response != null)
                {

                    if (response.IsSuccessStatusCode)
                    {
                        // The body carries success and, when it is true, the JWT claim.
                        var answerResponse = JsonConvert.DeserializeObject<ResponseChallengeQuestionsAnswer>(response.Content.ReadAsStringAsync().Result);

                        success = answerResponse.success;
                        // Returning early on a rejected answer skips AddClaim, so a failed
                        // verification attaches no claim.
                        if (success == false)
                        {
                            return success;
                        }

                        APISecurity.AddClaim(user, answerResponse.claim);
                    }
                    else
                    {
                        // For a non-2xx reply the service's error body is traced as-is and success
                        // stays false.
                        var errorBody = response.Content.ReadAsStringAsync().Result;
                        _log.Trace(errorBody);
                    }

                }
                else
                {
                    // Passes a null response, since this branch is reached only when the POST
                    // threw.
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }

            return success;
        }

        //password recovery
        public bool VerifyChallangeResponsePasswordRecovery(
            IUser user,
            ISettings settings,
            ForgotAuthnStepTwoRequest request,
            string Forgot_baseurl,
            HttpClient Forgot_client
        )
        {
            // Posts the portal-challenge answers to the caller's forgot-password client at
            // Forgot_baseurl plus /api/rest/authn, then reads the type of the next authentication
            // step from the reply. Each accepted type writes the session settings that later
            // recovery steps read and returns true. Failures, testauthn and unmatched types return
            // false. The HttpClient belongs to the caller and is not disposed here.
            var success = false;

            HttpResponseMessage response = null;
            ForgotAuthnStepTwoResponse result = null;

            //create request object
            var uri = new Uri(Forgot_baseurl + "/api/rest/authn");

            // Only request.portalchallange is serialized; the rest of the step-two request is not
            // sent.
            HttpContent content = new StringContent(JsonConvert.SerializeObject(request.portalchallange), Encoding.UTF8, "application/json");

            try
            {
                // Here every exception is caught, not only those with a message, and response
                // stays null so the method returns false.
                response = Forgot_client.PostAsync(uri, content).Result;
            }
            catch (Exception ex)
            {
                f = new Factory(settings);
                _log = f.NewLogInstance();
                _log.Trace(ex.ToString());
            }

            if (response != null && response.IsSuccessStatusCode)
            {
                var serverResponse = response.Content.ReadAsStringAsync().Result;

                // An empty or whitespace body gives false without attempting deserialization.
                if (string.IsNullOrWhiteSpace(serverResponse) == false)
                {
                    // No case in the switch below handles ldap, so if parsing fails this default
                    // falls to the default branch and success stays false.
                    AuthenticationType at = AuthenticationType.ldap;

                    // TypeNameHandling.None ignores type metadata in the JSON, and
                    // NullValueHandling.Ignore leaves a property at its default where the service
                    // sends null.
                    result =
                        JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(
                            serverResponse,
                            new JsonSerializerSettings
                            {
                                TypeNameHandling = TypeNameHandling.None,
                                NullValueHandling = NullValueHandling.Ignore
                            });

                    if (result != null)
                    {
                        string authnTypeString = result.type;
                        // Lower-casing before Enum.Parse makes a mixed-case type from the service
                        // match the lower-case enum names. A null type stays null and makes Enum.Parse
                        // throw inside the try.
                        authnTypeString = authnTypeString?.ToLower();

                        try
                        {
                            // A name outside AuthenticationType throws here and leaves at at its
                            // ldap default; a numeric string parses as that underlying value.
                            at = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), authnTypeString);
                        }
                        catch (Exception ex)
                        {
                            // A local factory and logger are used, so the shared fields keep their
                            // current values.
                            success = false;
                            IFactory f = new Factory(settings);
                            var log = f.NewLogInstance();
                            log.Trace(ex.ToString());
                        }

                        // The emailtoken, oath, password, messageotp, u2f and none cases set
                        // ismfaforgotinqueue and mfapasswordrecover to true and record the type
                        // name in mfaauthtype for the next step.
                        switch (at)
                        {
                            // testauthn is recognized but rejected, giving false without touching
                            // the session.
                            case AuthenticationType.testauthn:
                                {
                                    success = false;
                                    break;
                                }
                            case AuthenticationType.emailtoken:
                                {
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.emailtoken.ToString());

                                    success = true;
                                    break;
                                }
                            case AuthenticationType.oath:
                                {
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.oath.ToString());
                                    success = true;
                                    break;
                                }
                            case AuthenticationType.password:
                                {
                                    //manage the step two response from the forgotten password rest api and set the relevant valeus in session account
                                    //this will be required in the next call to step three of the forgotten password rest api for updating the password
                                    ForgotAuthnStepOneResponse forgot_result = null;
                                    // The same reply body is read again and deserialized as a
                                    // step-one response, to get the recovery id and the challenge
                                    // list for the next step.
                                    forgot_result = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);

                                    // Challenges are stored as a JSON string because these session
                                    // settings hold only strings and booleans.
                                    user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(forgot_result.step.challenges));
                                    user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", forgot_result.id);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.password.ToString());
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);

                                    success = true;
                                    break;
                                }
                            case AuthenticationType.messageotp:
                                {
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.messageotp.ToString());
                                    success = true;
                                    break;
                                }
                            case AuthenticationType.u2f:
                                {
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.u2f.ToString());
                                    success = true;
                                    break;
                                }
                            case AuthenticationType.none:
                                {
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.none.ToString());
                                    success = true;
                                    break;
                                }
                            // A recovery token takes the flow out of the MFA queue: the token is
                            // saved for the password update and both MFA flags are set to false.
                            case AuthenticationType.recovery_token:
                                {
                                    user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", result.recoveryToken);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.recovery_token.ToString());
                                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", false);

                                    success = true;
                                    break;
                                }
                            // The agreement's id and required flag are saved, and the full
                            // agreement is stored as JSON with read set to false for the step that
                            // presents it.
                            case AuthenticationType.policy_agreement:
                                {
                                    user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", AuthenticationType.policy_agreement.ToString());
                                    user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", result.id);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", result.agreementRequired);
                                    user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", true);

                                    UserAgreementAuthn agreement = new UserAgreementAuthn
                                    {
                                        id = result.id,
                                        title = result.title,
                                        agreementMessage = result.agreementMessage,
                                        agreementRequired = result.agreementRequired,
                                        body = result.body,
                                        read = false
                                    };
                                    user.SessionAccount.SetSettingAsString("useridentity", "useragreementauthn", JsonConvert.SerializeObject(agreement));
                                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", ""); //blank until done.

                                    success = true;
                                    break;
                                }
                            // Unmatched values, including the ldap default left by a failed parse,
                            // leave success false and the session unchanged.
                            default:
                                {
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // Deserialization produced null, for example from a JSON body of null.
                        success = false;
                    }
                }
                else
                {
                    success = false;
                }

            }
            else
            {
                success = false;
            }

            // True only when an accepted step type other than testauthn was written to the
            // session.
            return success;
        }
    }
}
