/*
 * Talks to a Duo second-factor REST API. It posts init, auth and enrollment requests, then polls
 * the transaction or enrollment status until the server settles, blocking the calling thread the
 * whole time. Most methods build a fresh HttpClient and Uri through APISecurity.GetServerFromURI,
 * log transport exceptions through a Factory log instance, and fall back to an empty response
 * object or false. Static state shared with the view models steers the flow:
 * DuoViewModelBase.IsPasswordRecovery adds recovery flags to requests, and DuoAuth stores the
 * transaction id in ForgotViewModelBase.duoTransactionId, which ForgotAuthnStepTwo later sends.
 * After a successful recovery verification, ForgotAuthnStepTwo writes the server's next step into
 * the user's session settings.
 */
using ZALNERO.Auth.Duo;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace ZALNERO.Server.Duo
{
    /// <summary>
    /// JSON body for the init and enroll POSTs. The lowercase property names become the JSON field
    /// names, because the serializer is given no naming settings.
    /// </summary>
    internal class PostDuoInit
    {
        public string target { get; set; }
        /// <summary>
        /// Only DuoInitialization sets this, and only in recovery mode. DuoEnrollment leaves it at
        /// its default, so the enroll body always carries false.
        /// </summary>
        public bool isPasswordRecovery { get; set; }
    }

    /// <summary>
    /// Reply to the auth POST; the transaction id is the path segment that later status polls use.
    /// </summary>
    internal class DuoAuthResponse
    {
        public string transactionId { get; set; }
    }

    /// <summary>
    /// Status reply shared by the transaction poll and the enrollment-status POST. status is
    /// compared case-insensitively against enum names, and claim is handed to APISecurity.AddClaim
    /// once the status is allow.
    /// </summary>
    public class PollForStatusResponse
    {
        public string status { get; set; }
        public string claim { get; set; }
    }

    /// <summary>
    /// The member names are the wire values: a status string is lowercased and then compared with
    /// the member's ToString(), so "PUSHED" from the server matches pushed.
    /// </summary>
    internal enum PollStatus
    {
        pushed,
        allow,
        deny
    }

    /// <summary>
    /// Enrollment statuses compared the same way; waiting keeps DuoEnrollStatus polling and only
    /// success makes it return true.
    /// </summary>
    internal enum EnrollStatus
    {
        success,
        invalid,
        waiting
    }

    public class Rest : IDuoAPI
    {
        /// <summary>
        /// Only ever set to true in this class. Once CancelVerify runs, every later polling loop on
        /// this instance returns false at its next check.
        /// </summary>
        private bool _cancel;

        /// <summary>
        /// Meant to be called from another thread while a push or enrollment poll blocks. The loop
        /// sees the flag only after its current sleep and request finish, so cancellation can take
        /// up to one interval plus one round trip.
        /// </summary>
        public void CancelVerify()
        {
            _cancel = true;
        }

        /// <summary>
        /// Posts the chosen factor and then branches on duoAuthRequest.factor. "push" polls until
        /// the user answers, "passcode" checks status once, and "sms" succeeds as soon as the POST
        /// succeeds. Any other factor, a null request or a failed POST returns false.
        /// </summary>
        public bool DuoAuth(DuoAuthRequest duoAuthRequest, IUser user, ISettings settings)
        {
            DuoAuthResponse duoAuthResponse = new DuoAuthResponse();

            bool success = false;

            string resource = "/api/rest/authn/v1/duo";

            if (duoAuthRequest != null)
            {
                // Mutates the caller's request object before it is serialized, so the flag is sent
                // and also stays set on the caller's instance.
                if (DuoViewModelBase.IsPasswordRecovery)
                {
                    duoAuthRequest.isPasswordRecovery = true;
                }
                Uri uri;
                using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
                {
                    StringContent content = new StringContent(JsonConvert.SerializeObject(duoAuthRequest), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = null;
                    // The exception filter catches only exceptions with a non-blank message. One
                    // whose message is empty or whitespace is not caught and escapes DuoAuth.
                    try
                    {
                        response = client.PostAsync(uri, content).Result;
                    }
                    catch (Exception ex) when (!String.IsNullOrWhiteSpace(ex.Message))
                    {
                        new Factory(settings).NewLogInstance().Trace(ex.ToString());
                    }

                    // A non-2xx reply and a swallowed exception both leave response null or
                    // unsuccessful, and that skips the factor switch entirely.
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        duoAuthResponse = JsonConvert.DeserializeObject<DuoAuthResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore });
                        // The stored id must be in place before verification, because a successful
                        // recovery verify calls ForgotAuthnStepTwo, which reads
                        // ForgotViewModelBase.duoTransactionId. An empty or null reply stores an
                        // empty string.
                        if (DuoViewModelBase.IsPasswordRecovery)
                        {
                            ForgotViewModelBase.duoTransactionId = duoAuthResponse?.transactionId ?? String.Empty;
                        }

                        switch (duoAuthRequest.factor)
                        {
                            case "push":
                                success = VerifyUserWithDuoPush(user, duoAuthResponse?.transactionId ?? String.Empty, settings);
                                break;
                            case "passcode":
                                success = VerifyUserWithPasscode(user, duoAuthResponse.transactionId, settings);
                                break;
                            // No status is polled for sms; a successful POST alone counts as
                            // success here.
                            case "sms":
                                success = true;
                                break;
                            // Unknown factors fall through with success still false.
                            default:
                                break;
                        }
                    }
                }

            }
            return success;
        }

        /// <summary>
        /// Starts a Duo session for the user id. Any failure returns a new, empty DuoInitResponse
        /// instead of null, so callers get an object with unset fields.
        /// </summary>
        public DuoInitResponse DuoInitialization(string userId, ISettings settings)
        {
            DuoInitResponse duoInitResponse = new DuoInitResponse();

            string resource = "/api/rest/authn/v1/duo/init";

            Uri uri;
            using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
            {
                PostDuoInit duoInit = new PostDuoInit();
                duoInit.target = userId;
                if (DuoViewModelBase.IsPasswordRecovery)
                {
                    duoInit.isPasswordRecovery = true;
                }

                StringContent content = new StringContent(JsonConvert.SerializeObject(duoInit), Encoding.UTF8, "application/json");
                HttpResponseMessage response = null;
                try
                {
                    response = client.PostAsync(uri, content).Result;
                }
                catch (Exception ex) when (!String.IsNullOrWhiteSpace(ex.Message))
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    duoInitResponse = JsonConvert.DeserializeObject<DuoInitResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore });
                }
            }

            return duoInitResponse;

        }

        /// <summary>
        /// Polls the transaction until its status leaves pushed, sleeping 500 ms between GETs. On
        /// allow it attaches the returned claim to the user and, in recovery mode, runs
        /// ForgotAuthnStepTwo. Its result is discarded, but any exception it throws reaches the
        /// caller.
        /// </summary>
        public bool VerifyUserWithDuoPush(IUser user, string transactionId, ISettings settings)
        {
            bool success = false;
            string status = String.Empty;
            PollForStatusResponse pollForStatusResponse = new PollForStatusResponse();
            // Example: transaction "abc" and user "u1" give /api/rest/authn/v1/duo/abc/u1, with
            // the query string added below.
            string resource = "/api/rest/authn/v1/duo/" + transactionId + "/" + user.UserID;
            if (DuoViewModelBase.IsPasswordRecovery)
            {
                resource += "?isPasswordRecovery=true&&claim=true";
            }
            else
            {
                resource += "?claim=true";
            }

            Uri uri;
            using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
            {
                HttpResponseMessage response = null;
                try
                {
                    response = client.GetAsync(uri).Result;
                }
                catch (Exception ex)
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                // If the first GET fails, status stays empty. The loop is then skipped, and
                // neither allow nor deny matches, so the method returns false.
                if (response != null && response.IsSuccessStatusCode)
                {
                    pollForStatusResponse = JsonConvert.DeserializeObject<PollForStatusResponse>(response.Content.ReadAsStringAsync().Result);
                    status = pollForStatusResponse?.status ?? String.Empty;
                }

                // There is no iteration cap. The loop ends only when the status stops being
                // pushed, when a request fails, or when _cancel is set.
                while (status.ToLower() == PollStatus.pushed.ToString())
                {
                    Thread.Sleep(500);
                    try
                    {
                        // Checked after the sleep and before the next request, so a cancel returns
                        // false without sending another GET.
                        if (_cancel)
                            return false;

                        // If this GET throws, response still holds the previous successful reply,
                        // so that earlier status is read again and polling continues.
                        response = client.GetAsync(uri).Result;
                    }
                    catch (Exception ex)
                    {
                        new Factory(settings).NewLogInstance().Trace(ex.ToString());
                    }
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        pollForStatusResponse = JsonConvert.DeserializeObject<PollForStatusResponse>(response.Content.ReadAsStringAsync().Result);
                        status = pollForStatusResponse?.status ?? String.Empty;
                    }
                    else
                    {
                        // A failed or non-2xx reply is treated as deny, which ends the loop with
                        // success false.
                        status = PollStatus.deny.ToString();
                    }
                }

                // Any status other than allow, such as an empty or unknown string, leaves success
                // false, just as deny does.
                if (status.ToLower() == PollStatus.allow.ToString())
                {
                    APISecurity.AddClaim(user, pollForStatusResponse.claim);
                    success = true;
                }
                else if (status.ToLower() == PollStatus.deny.ToString())
                {
                    success = false;
                }

            }

            // The recovery step runs outside the using block, after this method's client has been
            // disposed, because it posts through ForgotViewModelBase.client instead.
            if (success && DuoViewModelBase.IsPasswordRecovery)
            {
                ForgotAuthnStepTwo(user, settings);
            }
            return success;

        }

        /// <summary>
        /// A single status check with no loop, suited to a passcode that the server has already
        /// evaluated. A null status gives a null ToLower result, which never equals "allow".
        /// </summary>
        public bool VerifyUserWithPasscode(IUser user, string transactionId, ISettings settings)
        {
            bool success = false;
            var pollForStatusResponse = PollForStatus(user, transactionId, settings);
            if (pollForStatusResponse != null)
            {
                if (pollForStatusResponse.status?.ToLower() == PollStatus.allow.ToString())
                {
                    APISecurity.AddClaim(user, pollForStatusResponse.claim);
                    success = true;
                }
            }

            // Like the push path, a successful recovery verify moves the recovery flow forward as
            // a side effect, and the response is not returned.
            if (success && DuoViewModelBase.IsPasswordRecovery)
            {
                ForgotAuthnStepTwo(user, settings);
            }
            return success;
        }

        /// <summary>
        /// Performs one status GET with the same URL as the push poll. On failure it returns a new
        /// object with null status and claim, and it returns null only when the body itself
        /// deserializes to null.
        /// </summary>
        public PollForStatusResponse PollForStatus(IUser user, string transactionId, ISettings settings)
        {
            PollForStatusResponse pollForStatusResponse = new PollForStatusResponse();
            string resource = "/api/rest/authn/v1/duo/" + transactionId + "/" + user.UserID;
            if (DuoViewModelBase.IsPasswordRecovery)
            {
                resource += "?isPasswordRecovery=true&&claim=true";
            }
            else
            {
                resource += "?claim=true";
            }

            Uri uri;
            using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
            {
                HttpResponseMessage response = null;
                try
                {
                    response = client.GetAsync(uri).Result;
                }
                catch (Exception ex)
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                // No serializer settings are passed here, unlike the POST replies, so Json.NET's
                // default settings apply.
                if (response != null && response.IsSuccessStatusCode)
                {
                    pollForStatusResponse = JsonConvert.DeserializeObject<PollForStatusResponse>(response.Content.ReadAsStringAsync().Result);
                }
            }

            return pollForStatusResponse;
        }

        /// <summary>
        /// Requests enrollment for the user id. It ignores recovery mode and returns an empty
        /// DuoEnrollmentResponse on any failure.
        /// </summary>
        public DuoEnrollmentResponse DuoEnrollment(string userId, ISettings settings)
        {
            DuoEnrollmentResponse duoEnrollmentResponse = new DuoEnrollmentResponse();
            string resource = "/api/rest/authn/v1/duo/enroll";
            Uri uri;
            using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
            {
                PostDuoInit duoInit = new PostDuoInit();
                duoInit.target = userId;
                StringContent content = new StringContent(JsonConvert.SerializeObject(duoInit), Encoding.UTF8, "application/json");
                HttpResponseMessage response = null;
                try
                {
                    response = client.PostAsync(uri, content).Result;
                }
                catch (Exception ex) when (!String.IsNullOrWhiteSpace(ex.Message))
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    duoEnrollmentResponse = JsonConvert.DeserializeObject<DuoEnrollmentResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore });
                }
            }

            return duoEnrollmentResponse;

        }

        /// <summary>
        /// Re-posts the same request once per second while the status is waiting. It returns true
        /// only for success; invalid, any other value, or a failed request returns false.
        /// </summary>
        public bool DuoEnrollStatus(DuoEnrollStatusRequest duoEnrollStatusRequest, ISettings settings)
        {
            bool success = false;
            string status = String.Empty;
            string resource = "/api/rest/authn/v1/duo/enrollstatus";

            Uri uri;
            using (HttpClient client = APISecurity.GetServerFromURI(settings, resource, out uri))
            {
                HttpResponseMessage response = null;
                // A StringContent is built fresh for each POST, both here and inside the loop,
                // rather than reusing one object across requests.
                StringContent content = new StringContent(JsonConvert.SerializeObject(duoEnrollStatusRequest), Encoding.UTF8, "application/json");
                try
                {
                    response = client.PostAsync(uri, content).Result;

                }
                catch (Exception ex)
                {
                    new Factory(settings).NewLogInstance().Trace(ex.ToString());
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    PollForStatusResponse result = JsonConvert.DeserializeObject<PollForStatusResponse>(response.Content.ReadAsStringAsync().Result);
                    status = result?.status ?? String.Empty;
                }

                // There is no iteration cap. The loop ends only when the status leaves waiting,
                // when a request fails, or on cancel.
                while (status.ToLower() == EnrollStatus.waiting.ToString())
                {
                    Thread.Sleep(1000);
                    try
                    {
                        // The cancel check runs after the one-second sleep, so at least one
                        // interval passes before a cancel takes effect.
                        if (_cancel)
                            return false;

                        StringContent retryContent = new StringContent(JsonConvert.SerializeObject(duoEnrollStatusRequest), Encoding.UTF8, "application/json");
                        try
                        {
                            response = client.PostAsync(uri, retryContent).Result;
                        }
                        catch (Exception ex)
                        {
                            new Factory(settings).NewLogInstance().Trace(ex.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        new Factory(settings).NewLogInstance().Trace(ex.ToString());
                    }
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        PollForStatusResponse result = JsonConvert.DeserializeObject<PollForStatusResponse>(response.Content.ReadAsStringAsync().Result);
                        status = result?.status ?? String.Empty;
                    }
                    else
                    {
                        // The word deny only needs to differ from waiting: it ends the loop and
                        // fails the success check.
                        status = PollStatus.deny.ToString();
                    }
                }

                // Example: "SUCCESS" lowercases to "success" and returns true, while "invalid" or
                // an empty string returns false.
                if (status.ToLower() == EnrollStatus.success.ToString())
                {
                    success = true;
                }
            }

            return success;

        }

        /// <summary>
        /// Sends the Duo result into the password-recovery authn flow and records the server's next
        /// step in the user's session. It runs after a successful Duo verify in recovery mode and
        /// depends on the id stored in the session earlier and on
        /// ForgotViewModelBase.duoTransactionId set by DuoAuth.
        /// </summary>
        public ForgotAuthnStepTwoResponse ForgotAuthnStepTwo(IUser user, ISettings settings)
        {
            ForgotAuthnStepTwoResponse forgotAuthnStepTwoResponse = null;
            string error = string.Empty;

            //Read stored values from session variable
            string Id = user.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");

            var stepTwoRequest = new ForgotAuthnStepTwoRequestDuo
            {
                type = AuthenticationType.duo.ToString(),
                id = Id,
                isPasswordRecovery = true,
                transactionId = ForgotViewModelBase.duoTransactionId,
                username = user.UserDisplayName
            };

            // Unlike the other calls, this one builds its URL from ForgotViewModelBase.baseurl and
            // sends it through the shared ForgotViewModelBase.client, which is not disposed here.
            Uri requestUri = new Uri(ForgotViewModelBase.baseurl + "/api/rest/authn");

            HttpResponseMessage response = null;

            StringContent content = new StringContent(JsonConvert.SerializeObject(stepTwoRequest), Encoding.UTF8, "application/json");
            try
            {
                response = ForgotViewModelBase.client.PostAsync(requestUri, content).Result;

            }
            catch (Exception ex)
            {
                // The message is kept so that it can be rethrown once the fallback response has
                // been built.
                new Factory(settings).NewLogInstance().Trace(ex.ToString());
                error = ex.Message;
            }

            if (response != null && response.IsSuccessStatusCode)
            {

                string responseResult = response.Content.ReadAsStringAsync().Result;
                // An empty body is treated as a failure: a response with Success false is
                // returned, and session settings are left untouched.
                if (!string.IsNullOrEmpty(responseResult))
                {
                    forgotAuthnStepTwoResponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>(responseResult, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore });

                    // A missing type gives null. Enum.Parse then throws, which is caught below, so
                    // enumType stays error and the default case is taken with Success false.
                    string sType = forgotAuthnStepTwoResponse.type?.ToLower();
                    AuthenticationType enumType = AuthenticationType.error;
                    try
                    {
                        // The lowercased type must match a member name exactly. For example,
                        // "PasswordReset" lowercases to "passwordreset" and selects that case.
                        enumType = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), sType);
                    }
                    catch (Exception ex) { forgotAuthnStepTwoResponse.Success = false; new Factory(settings).NewLogInstance().Trace(ex.ToString()); }
                    switch (enumType)
                    {
                        case AuthenticationType.duo:
                            {
                                // If the server answers duo again, the step is reported as not
                                // completed.
                                forgotAuthnStepTwoResponse.Success = false;
                            }
                            break;
                        case AuthenticationType.passwordreset:
                            {
                                user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.passwordreset.ToString());
                                forgotAuthnStepTwoResponse.Success = true;
                            }
                            break;
                        // The same body is read a second time and parsed as a step-one response.
                        // This stores the challenges and replaces the session's passwordrecoveryid
                        // with the new id.
                        case AuthenticationType.challanges:
                            {
                                ForgotAuthnStepOneResponse forgotAuthnStepOneResponse = null;
                                forgotAuthnStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);

                                user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(forgotAuthnStepOneResponse.step.challenges));
                                user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", forgotAuthnStepOneResponse.id);
                                user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.challanges.ToString());

                                user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                forgotAuthnStepTwoResponse.Success = true;
                            }
                            break;
                        case AuthenticationType.oath:
                            {
                                user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.oath.ToString());
                                forgotAuthnStepTwoResponse.Success = true;
                            }
                            break;
                        // Besides the usual queue flags, this case re-reads the body as a step-one
                        // response and stores its type, step type and challenge questions for the
                        // next screen.
                        case AuthenticationType.termsofuse:
                            {
                                user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                                user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                                user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.termsofuse.ToString());

                                ForgotAuthnStepOneResponse forgotAuthnStepOneResponse = null;
                                forgotAuthnStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>(response.Content.ReadAsStringAsync().Result);
                                user.SessionAccount.SetSettingAsString("useridentity", "type", forgotAuthnStepOneResponse.type);
                                user.SessionAccount.SetSettingAsString("useridentity", "steptype", forgotAuthnStepOneResponse.step.type);
                                user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(forgotAuthnStepOneResponse.step.challengeQuestions));
                                forgotAuthnStepTwoResponse.Success = true;
                            }
                            break;
                        case AuthenticationType.saml:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.saml.ToString());
                            forgotAuthnStepTwoResponse.Success = true;
                            break;
                        case AuthenticationType.google:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", true);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", true);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.google.ToString());
                            forgotAuthnStepTwoResponse.Success = true;
                            break;
                        // This is the one case that clears the queue and recovery flags. It stores
                        // the returned recovery token instead of queuing another factor.
                        case AuthenticationType.recoverytoken:
                            user.SessionAccount.SetSettingAsBool("useridentity", "ismfaforgotinqueue", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", forgotAuthnStepTwoResponse.recoveryToken);
                            user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.recoverytoken.ToString());
                            forgotAuthnStepTwoResponse.Success = true;
                            break;
                        // Queues a policy agreement instead of an auth factor and saves the
                        // agreement details as JSON. mfaauthtype is set to empty, so no factor
                        // type is recorded.
                        case AuthenticationType.useragreement:
                            user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", AuthenticationType.useragreement.ToString());
                            user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", forgotAuthnStepTwoResponse.id);
                            user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", forgotAuthnStepTwoResponse.agreementRequired);
                            user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", true);
                            // read starts false, so the stored agreement counts as unread until
                            // something else updates it.
                            UserAgreementAuthn userAgreementAuthn = new UserAgreementAuthn
                            {
                                id = forgotAuthnStepTwoResponse.id,
                                title = forgotAuthnStepTwoResponse.title,
                                agreementMessage = forgotAuthnStepTwoResponse.agreementMessage,
                                agreementRequired = forgotAuthnStepTwoResponse.agreementRequired,
                                body = forgotAuthnStepTwoResponse.body,
                                read = false
                            };
                            user.SessionAccount.SetSettingAsString("useridentity", "useragreementauthn", JsonConvert.SerializeObject(userAgreementAuthn));
                            user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", String.Empty);
                            forgotAuthnStepTwoResponse.Success = true;
                            break;
                        default:
                            break;
                    }


                }
                else
                {
                    // Reached when the reply was successful but had an empty body.
                    forgotAuthnStepTwoResponse = new ForgotAuthnStepTwoResponse
                    {
                        Success = false
                    };
                }

            }
            else
            {
                // Reached on a non-2xx reply or after a caught exception. In the exception case,
                // this response is built and then discarded by the throw below.
                forgotAuthnStepTwoResponse = new ForgotAuthnStepTwoResponse
                {
                    Success = false
                };
            }

            // Transport failures do not return the Success false object. They surface as a new
            // Exception that carries only the original message, so the original stack trace is
            // kept only in the log.
            if (!string.IsNullOrEmpty(error))
            {
                throw new Exception(error);
            }
            return forgotAuthnStepTwoResponse;
        }

    }

}
