/*
 * Calls a REST identity service over HTTP to fetch a user agreement, to record the user's
 * acceptance of it, and to accept it as a step of password recovery. Each method builds a URI and
 * sends a blocking request by reading `.Result`. It turns the JSON reply into one of the small
 * request and response classes and reports failure through a null or false result.
 * GetUserAgreement and VerifyUserAgreement get their HttpClient and Uri from
 * APISecurity.GetServerFromURI. VerifyUserAgreementPasswordRecovery posts through a client and
 * base URL supplied by its caller. A successful acceptance either adds a claim to the user or
 * writes recovery values into the user's session account.
 */
using ZALNERO.Auth.Agreement;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace ZALNERO.Server.Agreement
{
    class RequestUserAgreement
    {
        public string target { get; set; }
        public string userAgreementId { get; set; }
    }
    /// <summary>
    /// JSON body posted by VerifyUserAgreement. The property names are serialized exactly as
    /// declared, so their lowercase spelling is what the service receives.
    /// </summary>
    class RequestUserAgreementAccept
    {
        public string target { get; set; }
        public string userAgreementId { get; set; }
        public bool? accepted { get; set; }
    }
    /// <summary>
    /// Reply read by VerifyUserAgreement: success decides the result, and claim is passed to
    /// APISecurity.AddClaim only when success is true.
    /// </summary>
    class ResponseUserAgreement
    {
        public bool success { get; set; }
        public string claim { get; set; }
    }

    public class Rest : IAgreementAPI
    {
        /// <summary>
        /// _log and f are assigned inside the methods on each call, not when a Rest is built, so
        /// they only hold a value after a method has created them.
        /// </summary>
        ILog _log;
        IFactory f;
        /// <summary>
        /// Get User agreement into a datastructure (for displaying)
        /// </summary>
        /// <param name="user"></param>
        /// <param name="settings"></param>
        /// <param name="userAgreementID"></param>
        /// <returns></returns>
        public ZALNERO.Forgot.UserAgreementAuthn GetUserAgreement(
            IUser user,
            ISettings settings,
            string userAgreementID)
        {
            ZALNERO.Forgot.UserAgreementAuthn agreementAuthn = null;

            // The agreement id and the user id become path segments; for example, id "A1" and user
            // "u7" give /api/rest/authn/v1/userAgreement/A1/u7.
            string endPoint = $"/api/rest/authn/v1/userAgreement/{userAgreementID}/{user.UserID}";
            using (HttpClient client = APISecurity.GetServerFromURI(settings, endPoint, out Uri uri))
            {
                HttpResponseMessage response = null;

                // The filter catches only exceptions with a non-blank message; any other exception
                // propagates to the caller. The logger is created only on this path.
                try
                {
                    response = client.GetAsync(uri).Result;
                }
                catch (Exception ex)
                when(!string.IsNullOrWhiteSpace(ex.Message))
                {
                    f = new ZALNERO.RapidIdentityAPI.Factory(settings);
                    _log = f.NewLogInstance();
                    _log.Trace(ex.ToString());
                }

                // A null response, left by a caught exception, and a non-success status both go to
                // LogInvalidResponse and leave agreementAuthn null.
                if (response != null &&
                    response.IsSuccessStatusCode)
                {
                    agreementAuthn = JsonConvert.DeserializeObject<ZALNERO.Forgot.UserAgreementAuthn>(response.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }

            // Null means the agreement could not be fetched or the request failed; otherwise it
            // holds the deserialized agreement.
            return agreementAuthn;
        }

        /// <summary>
        /// Verify the agreementID as being accepted
        /// </summary>
        /// <param name="user"></param>
        /// <param name="settings"></param>
        /// <param name="userAgreementID"></param>
        /// <param name="accepted"></param>
        /// <returns></returns>
        public bool VerifyUserAgreement(
           IUser user,
           ISettings settings,
           string userAgreementID,
           bool accepted)
        {
            // The logger is created before the request because both the catch block and the
            // non-success branch below trace through it.
            f = new ZALNERO.RapidIdentityAPI.Factory(settings);
            _log = f.NewLogInstance();

            bool success = false;
            // The claim=true query goes with the acceptance, and the reply's claim field is what
            // gets attached to the user below.
            using (HttpClient client = APISecurity.GetServerFromURI(settings, $"/api/rest/authn/v1/userAgreement?claim=true", out Uri uri))
            {
                var requestJSON = new RequestUserAgreementAccept()
                {
                    target = user.UserID,
                    userAgreementId = userAgreementID,
                    accepted = accepted
                };
                var jsonObject = JsonConvert.SerializeObject(requestJSON);
                var content = new StringContent(jsonObject, Encoding.UTF8, "application/json");

                HttpResponseMessage response = null;
                try
                {
                    response = client.PostAsync(uri, content).Result;
                }catch(Exception ex)
                when (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    _log.Trace(ex.ToString());
                }

                // A non-success status has its body traced as the error text. Only a missing
                // response, after a caught exception, goes to LogInvalidResponse.
                if (response != null)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var apiResponse = JsonConvert.DeserializeObject<ResponseUserAgreement>(response.Content.ReadAsStringAsync().Result);
                        // The HTTP status alone is not enough: the body's success flag decides
                        // both the return value and whether the claim is added.
                        success = apiResponse.success;

                        if (success)
                            APISecurity.AddClaim(user, apiResponse.claim);
                    }
                    else
                    {
                        var errorMessage = response.Content.ReadAsStringAsync().Result;
                        _log.Trace(errorMessage);
                    }
                }
                else
                {
                    APISecurity.LogInvalidResponse(user, settings, response);
                }
            }


            return success;
        }

        /// <summary>
        /// Verify user agreement as part of password recovery
        /// </summary>
        /// <param name="user"></param>
        /// <param name="settings"></param>
        /// <param name="Forgot_baseurl"></param>
        /// <param name="Forgot_client"></param>
        /// <param name="userAgreementID"></param>
        /// <param name="accepted"></param>
        /// <returns></returns>
        public bool VerifyUserAgreementPasswordRecovery(
            IUser user,
            ISettings settings,
            string Forgot_baseurl,
            HttpClient Forgot_client,
            string userAgreementID,
            bool accepted)
        {
            // Unlike the other two methods, this one takes the HttpClient from the caller and does
            // not dispose it, so the caller keeps ownership of it.
            bool success = false;

            HttpResponseMessage response = null;

            ForgotAuthnStepTwoResponse clientresponse = null;

            // The type "userAgreement" marks this post as the agreement step of the authn flow; it
            // is serialized as {"accepted":…,"id":…,"type":"userAgreement"}.
            var agreementVerification = new UserAgreementVerification()
            {
                accepted = accepted,
                id = userAgreementID,
                type = "userAgreement"
            };

            Uri uri = new Uri(Forgot_baseurl + "/api/rest/authn");
            var jsonObject = JsonConvert.SerializeObject(agreementVerification);
            var content = new StringContent(jsonObject, Encoding.UTF8, "application/json");
            // This catch has no filter, so every exception from the post is logged and turned into
            // a false result.
            try
            {
                response = Forgot_client.PostAsync(uri, content).Result;
            }
            catch (Exception ex)
            {
                f = new ZALNERO.RapidIdentityAPI.Factory(settings);
                _log = f.NewLogInstance();
                _log.Trace(ex.ToString());
            }

            if (response != null &&
                response.IsSuccessStatusCode)
            {
                string contentResponse = response.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrWhiteSpace(contentResponse))
                {
                    AuthenticationType authenticationType = AuthenticationType.fail;

                    // TypeNameHandling.None keeps type names in the reply from choosing which
                    // classes are created. NullValueHandling.Ignore skips null fields in the
                    // reply.
                    clientresponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(contentResponse, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore,
                    });

                    if (clientresponse != null)
                    {
                        // type is lowercased before Enum.Parse because the enum members are all
                        // lowercase; a null type stays null and makes Enum.Parse throw below.
                        string singleAuthenticationType = clientresponse.type?.ToLower();

                        try
                        {
                            // If parsing fails, authenticationType stays fail, so the check below
                            // is false and the method returns false.
                            authenticationType = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), singleAuthenticationType);
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            var factory = new ZALNERO.RapidIdentityAPI.Factory(settings);
                            factory.NewLogInstance().Trace(ex.ToString());
                        }

                        // Only a resetpassword reply counts as success; any other type, including
                        // fail, returns false. The recovery token is stored, mfapasswordrecover is
                        // cleared, and mfaauthtype is set to "resetpassword" in the user's session
                        // account.
                        if (authenticationType == AuthenticationType.resetpassword)
                        {
                            user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", clientresponse.recoveryToken);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.resetpassword.ToString());

                            success = true;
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
            }
            else
            {
                success = false;
            }

            // Every early outcome (no response, error status, blank body, null deserialization,
            // unparsable or other type) leaves success false.
            return success;
        }

        #region Internal Classes & Enums
        /// <summary>
        /// Request body for the password recovery agreement step, built in
        /// VerifyUserAgreementPasswordRecovery.
        /// </summary>
        public class UserAgreementVerification
        {
            public bool accepted { get; set; }
            public string id { get; set; }
            public string type { get; set; }
        }

        #endregion
    }

}
