/*
 * Wraps the identity server's password-recovery REST endpoints behind IForgotAPI. It sends JSON
 * over one HttpClient and blocks on each call with .Result. InitForgot must run first: it picks or
 * builds the client and base URL, stores them in the two fields every other method reads, and
 * fetches the initial authentication settings. Each later method posts a JSON request to a path
 * under that base URL and deserializes the reply. A transport failure is trace-logged and then
 * rethrown as a plain Exception that carries only the message.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

using ZALNERO.Forgot;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Interfaces;

namespace ZALNERO.Server.Forgot
{
    /// <summary>
    /// This is responsible for initializing the RapidIdentity web API client and other common API initialization tasks.
    /// </summary>
    public class Rest : IForgotAPI
    {
        /// <summary>
        /// Set only by InitForgot, either newly built or taken from ForgotViewModelBase. Every
        /// request method uses it, so InitForgot must run before them.
        /// </summary>
        private HttpClient m_Client;
        /// <summary>
        /// Assigned only in InitForgot; the other methods build their own logger from the settings
        /// they receive.
        /// </summary>
        private ILog _log;

        /// <summary>
        /// Prefix for every endpoint path, so a base B gives B + "/api/rest/passwordReset/init". It
        /// stays empty until InitForgot runs.
        /// </summary>
        private string m_BaseURL = "";

        /// <summary>
        /// Initializes the IForgotAPI interface.
        /// </summary>
        /// <param name="settings"><see cref="ISettings">ISettings</see></param>
        /// <param name="IsEnable">IsEnable</param>
        /// <returns><see cref="ForgotInitResponse">ForgotInitResponse</see></returns>
        public ForgotInitResponse InitForgot(ISettings settings, bool IsEnable)
        {
            IFactory sdkFactory = new Factory(settings);
            _log = sdkFactory.NewLogInstance();
            ForgotInitResponse init = null;
            HttpResponseMessage response = null;
            Uri uri = null;

            if (IsEnable == false)
            {
                // With IsEnable false, a new client is built for these settings and the authn URI
                // comes back through the out parameter. The base URL is fetched separately so
                // later methods can compose their own paths.
                m_Client = APISecurity.GetServerFromURI(settings, "/api/rest/authn", out Uri tmpuri);
                uri = tmpuri;
                _log.Debug(string.Format("API: {0}", uri));
                m_BaseURL = APISecurity.GetBaseURL(settings);
                // Only a new client takes a timeout: the shared one has sent requests already.
                m_Client.Timeout = TimeSpan.FromSeconds(59);
                _log.Debug(string.Format("Set timeout to {0} seconds", m_Client.Timeout.TotalSeconds));
            }
            else
            { 
                // With IsEnable true, the client and base URL already held by ForgotViewModelBase
                // are reused and the authn URI is composed here from that base.
                m_Client = ForgotViewModelBase.client;
                m_BaseURL = ForgotViewModelBase.baseurl;
                uri = new Uri(m_BaseURL + "/api/rest/authn");
            }

            try
            {
                _log.Debug("Get settings from server...attempt");
                // Blocking on .Result wraps failures in an AggregateException, which is why the
                // catch below inspects InnerException rather than the exception itself.
                response = m_Client.GetAsync(uri).Result;
                _log.Debug("Get settings from server...complete");
            }
            catch(Exception ex)
            {
                // A timeout surfaces as a canceled task; that case returns null instead of
                // throwing, so callers must handle a null result. Any other failure is logged at
                // debug and warning level and rethrown unchanged.
                if(ex.InnerException != null && ex.InnerException.Message.ToLower().Contains("a task was canceled"))
                {
                    return null;
                }
                _log.Debug(string.Format("Get settings from server...FAILED: {0}", ex));
                _log.Warning(ex.ToString());
                throw;
            }

            // A non-success status is not treated as an error here: it yields an object with
            // Success false and no client or base URL attached.
            if (response != null
                && response.IsSuccessStatusCode)
            {
                // The client and base URL are attached to the deserialized result so the caller
                // can carry them into later calls.
                init = JsonConvert.DeserializeObject<ForgotInitResponse>(response.Content.ReadAsStringAsync().Result);
                init.base_url = m_BaseURL;
                init.client = m_Client;
            }
            else
                init = new ForgotInitResponse()
                {
                    Success = false
                };
            return init;
        }

        /// <summary>
        /// Step 1 of the password recovery process.
        /// </summary>
        /// <param name="user"><see cref="IUser">IUser</see></param>
        /// <param name="settings"><see cref="ISettings">ISettings</see></param>
        /// <param name="request"><see cref="ForgotAuthnStepOneRequest">ForgotAuthnStepOneRequest</see></param>
        /// <returns><see cref="ForgotAuthnStepOneResponse">ForgotAuthnStepOneResponse</see></returns>
        public ForgotAuthnStepOneResponse ForgotAuthnStepOne(IUser user, ISettings settings, ForgotAuthnStepOneRequest request)
        {
            // Collects a transport or type-parse failure; it is thrown only after the response has
            // been processed and logged.
            ForgotAuthnStepOneResponse authnstepone = null;
            string errorMsg = string.Empty;
            Uri uri = new Uri(m_BaseURL + "/api/rest/authn");
            StringContent sc = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                // If the post throws, response stays null, so the else branch below builds a
                // Success false result before the saved message is thrown.
                response = m_Client.PostAsync(uri, sc).Result;
            }
            catch (Exception ex)
            {
                IFactory sdkFactory = new Factory(settings);
                ILog log = sdkFactory.NewLogInstance();
                log.Trace(ex.ToString());
                errorMsg = ex.Message;
            }

            if (response != null
                && response.IsSuccessStatusCode)
            {
                string type = string.Empty;

                // TypeNameHandling.None ignores any type metadata in the reply, and
                // NullValueHandling.Ignore leaves properties at their defaults where the JSON
                // holds nulls.
                authnstepone = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None, 
                    NullValueHandling = NullValueHandling.Ignore
                });
                // Lowercased because Enum.Parse is case-sensitive here: "MFA_Policy" becomes
                // "mfa_policy" and matches that member. A missing type stays null.
                type = authnstepone.type?.ToLower();
                
                try
                {
                    // The parse only validates the value. A null type raises
                    // ArgumentNullException, which derives from ArgumentException, so it is caught
                    // too. Either way Success becomes false and the exception at the end is
                    // thrown.
                    _ = Enum.Parse(typeof(AuthenticationType), type);
                }
                catch (ArgumentException e) // Invalid Integer and String argument passed
                {
                    authnstepone.Success = false;
                    IFactory sdkFactory = new Factory(settings);
                    ILog log = sdkFactory.NewLogInstance();
                    log.Trace(e.ToString());
                    errorMsg = e.Message;
                }

                // An mfa_policy reply with at least one reset policy records the MFA flag, an
                // incomplete-forgot flag and the recovery id in the user's session, then returns
                // at once. Every other valid type falls through to the common return without
                // touching the session.
                if (type == AuthenticationType.mfa_policy.ToString()
                    && authnstepone.resetPasswordPolicies != null && authnstepone.resetPasswordPolicies.Count > 0)
                {
                    user.SessionAccount.SetSettingAsBool("useridentity", "ismfapolicy", true);
                    user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", false);
                    user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", authnstepone.id);
                    return authnstepone;
                }
            }
            else
            {
                authnstepone = new ForgotAuthnStepOneResponse { Success = false };
            }

            // Thrown only after the response handling above, so the trace log is already written.
            // The new exception holds just the message, not the original type or stack.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            return authnstepone;
        }

        /// <summary>
        /// ForgotAuthnStepOneRevise
        /// </summary>
        /// <param name="user">IUser</param>
        /// <param name="settings">ISettings</param>
        /// <param name="request">ForgotPasswordChoiceRequest</param>
        /// <returns>ForgotPasswordChoiceResponse</returns>
        public ForgotPasswordChoiceResponse ForgotAuthnStepOneRevise(IUser user, ISettings settings, ForgotPasswordChoiceRequest request)
        {
            // Follows the same request pattern as ForgotAuthnStepOne, but nothing is written to
            // the session. A non-success status returns null rather than a Success false object.
            ForgotPasswordChoiceResponse authnstepone = null;
            string errorMsg = string.Empty;
            Uri uri = new Uri(m_BaseURL + "/api/rest/authn");
            StringContent sc = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                response = m_Client.PostAsync(uri, sc).Result;
            }
            catch (Exception ex)
            {
                IFactory sdkFactory = new Factory(settings);
                ILog log = sdkFactory.NewLogInstance();
                log.Trace(ex.ToString());
                errorMsg = ex.Message;
            }

            if (response != null
                && response.IsSuccessStatusCode)
            {
                string type = string.Empty;

                authnstepone = JsonConvert.DeserializeObject<ForgotPasswordChoiceResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    NullValueHandling = NullValueHandling.Ignore
                });
                type = authnstepone.type?.ToLower();
                
                try
                {
                    // An unknown or missing type only sets errorMsg and leaves Success as
                    // deserialized, but the exception below is thrown anyway.
                    _ = Enum.Parse(typeof(AuthenticationType), type);
                }
                catch (ArgumentException e) // Invalid Integer and String argument passed
                {
                    IFactory sdkFactory = new Factory(settings);
                    ILog log = sdkFactory.NewLogInstance();
                    log.Trace(e.ToString());
                    errorMsg = e.Message;
                }
            }

            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            return authnstepone;
        }

        /// <summary>
        /// Step 2 of the password recovery process.
        /// </summary>
        /// <param name="settings"><see cref="ISettings">ISettings</see></param>
        /// <param name="request"><see cref="ForgotPasswordResetInitRequest">ForgotPasswordResetInitRequest</see></param>
        /// <returns><see cref="ForgotPasswordResetInitResponse">ForgotPasswordResetInitResponse</see></returns>
        public ForgotPasswordResetInitResponse ForgotResetInit(ISettings settings, ForgotPasswordResetInitRequest request)
        {
            // The logger is created up front here, unlike the other post methods, so the entry
            // debug line and any trace use the same instance.
            ILog log = (new Factory(settings)).NewLogInstance();
            log.Debug("ForgotResetInit");

            ForgotPasswordResetInitResponse resetinit = null;
            string errorMsg = string.Empty;
            Uri uri = new Uri(m_BaseURL + "/api/rest/passwordReset/init");
            StringContent sc = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                response = m_Client.PostAsync(uri, sc).Result;
            }
            catch (Exception ex)
            {
                log.Trace(ex.ToString());
                errorMsg = ex.Message;
            }

            if (response != null
                && response.IsSuccessStatusCode)
            {
                // On success, an empty body counts as success without detail and gives a response
                // carrying only Success true.
                string token = response.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(token))
                {
                    resetinit = JsonConvert.DeserializeObject<ForgotPasswordResetInitResponse>(token, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
                }
                else
                    resetinit = new ForgotPasswordResetInitResponse { Success = true };
            }
            else
                resetinit = new ForgotPasswordResetInitResponse { Success = false };

            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            return resetinit;
        }

        /// <summary>
        /// Tests the password against the policy at the IdM server.
        /// </summary>
        /// <param name="settings"><see cref="ISettings">ISettings</see></param>
        /// <param name="request"><see cref="ForgotPasswordUpdateRequest">ForgotPasswordUpdateRequest</see></param>
        public ForgotPasswordUpdateResponse ForgotPasswordTest(ISettings settings, ForgotPasswordUpdateRequest request)
        {
            ForgotPasswordUpdateResponse resetupdate = null;
            string errorMsg = string.Empty;
            // Posts the candidate password to the test endpoint; the request type is the same one
            // ForgotPasswordUpdate sends.
            Uri uri = new Uri(m_BaseURL + "/api/rest/passwordReset/test");
            StringContent sc = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                response = m_Client.PostAsync(uri, sc).Result;
            }
            catch (Exception ex)
            {
                IFactory sdkFactory = new Factory(settings);
                ILog log = sdkFactory.NewLogInstance();
                log.Trace(ex.ToString());
                errorMsg = ex.Message;
            }

            // Unlike the other methods, the body is read before the status check, so a failing
            // reply's content can still be parsed below.
            string r = response != null ? response.Content.ReadAsStringAsync().Result : string.Empty;

            if (response != null
                && response.IsSuccessStatusCode)
            {
                if (!string.IsNullOrEmpty(r))
                {
                    resetupdate = JsonConvert.DeserializeObject<ForgotPasswordUpdateResponse>(r, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
                }
                else
                    resetupdate = new ForgotPasswordUpdateResponse { Success = true };
            }
            else
            {
                // The failure body is deserialized so any detail the server sent is kept. A null
                // result is replaced by an empty object, and Success is forced to false either
                // way.
                resetupdate = JsonConvert.DeserializeObject<ForgotPasswordUpdateResponse>(r, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    NullValueHandling = NullValueHandling.Ignore
                }) ?? new ForgotPasswordUpdateResponse();
                resetupdate.Success = false;
            }

            // A transport error wins over the parsed result: the Success false object built above
            // is discarded and the saved message is thrown.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            return resetupdate;
        }

        /// <summary>
        /// Step 3 of the password recovery process.
        /// </summary>
        /// <param name="settings"><see cref="ISettings">ISettings</see></param>
        /// <param name="request"><see cref="ForgotPasswordUpdateRequest">ForgotPasswordUpdateRequest</see></param>
        /// <returns><see cref="ForgotPasswordUpdateResponse">ForgotPasswordUpdateResponse</see></returns>
        public ForgotPasswordUpdateResponse ForgotPasswordUpdate(ISettings settings, ForgotPasswordUpdateRequest request)
        {
            // Handles responses like ForgotResetInit: an empty success body means Success true,
            // and a failing status gives Success false without reading the body. A transport error
            // is rethrown as a message-only Exception.
            ILog log = (new Factory(settings)).NewLogInstance();

            ForgotPasswordUpdateResponse resetupdate = null;
            string errorMsg = string.Empty;
            Uri uri = new Uri(m_BaseURL + "/api/rest/passwordReset/updatePassword");
            StringContent sc = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                // The reply to this call is the last step of the flow. No session state is written
                // here, so any bookkeeping after the update is left to the caller.
                response = m_Client.PostAsync(uri, sc).Result;
            }
            catch (Exception ex)
            {
                log.Trace(ex.ToString());
                errorMsg = ex.Message;
            }

            if (response != null
                && response.IsSuccessStatusCode)
            {
                string token = response.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(token))
                {
                    resetupdate = JsonConvert.DeserializeObject<ForgotPasswordUpdateResponse>(token, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
                }
                else
                    resetupdate = new ForgotPasswordUpdateResponse { Success = true };
            }
            else
                resetupdate = new ForgotPasswordUpdateResponse { Success = false };

            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            return resetupdate;
        }
    }
}
