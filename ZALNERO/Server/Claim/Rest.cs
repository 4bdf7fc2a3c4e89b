/*
 * Runs a multi-step claim exchange with a REST server and returns typed responses deserialized
 * from JSON. InitClaim must be called first: it creates the HttpClient and base URL kept in
 * fields, and steps one to three reuse them to POST serialized requests. Each call blocks on the
 * task's Result. HTTP and transport failures in init and steps one and two go through
 * HandleClaimServerError, which logs the message and throws when the server instance maps it to a
 * reason. Step three logs its own transport failures and rethrows only the message.
 */
using ZALNERO.Claim;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace ZALNERO.Server.Claim
{
    public class Rest : IClaimAPI
    {
        /// <summary>
        /// Set by InitClaim and shared by every later step, so the steps depend on InitClaim having
        /// run on this instance.
        /// </summary>
        HttpClient m_Client;
        /// <summary>
        /// Stays empty until InitClaim runs; the step URIs are built by appending fixed paths to
        /// it.
        /// </summary>
        private string m_BaseURL = "";

        /// <summary>
        /// Fetches the claim setup with a GET. A 2xx body is deserialized as is; a non-2xx body
        /// goes to the error handler, and if that does not throw, a response with Success false is
        /// returned.
        /// </summary>
        public ClaimInitResponse InitClaim(ISettings settings)
        {
            ClaimInitResponse initResponse = null;
            Uri requestURI;
            m_Client = APISecurity.GetServerFromURI(settings, "/api/rest/profiles/claim/setup", out requestURI);
            m_BaseURL = APISecurity.GetBaseURL(settings);

            HttpResponseMessage response = null;
            string strResult;
            try
            {
                response = m_Client.GetAsync(requestURI).Result;
            }
            catch(System.Exception e)
            {
                HandleClaimServerError(settings, e);
                // Runs only if the handler found no reason to throw, so a transport failure always
                // ends in an exception here.
                throw new System.Exception(e.ToString());
            }
            strResult = response.Content.ReadAsStringAsync().Result;
            if (response.IsSuccessStatusCode)
            {
                initResponse = JsonConvert.DeserializeObject<ClaimInitResponse>(strResult);
            }
            else
            {
                HandleClaimServerError(settings, null, strResult);
                initResponse = new ClaimInitResponse { Success = false };
            }

            return initResponse;
        }

        /// <summary>
        /// Uses the exception text when an exception is given, otherwise the error body. That text
        /// is traced, then passed to the server instance to look up a reason. A non-empty reason
        /// becomes the thrown message; an empty one lets the caller carry on with its own fallback.
        /// </summary>
        private void HandleClaimServerError(ISettings settings, System.Exception e, string errorMessage = "")
        {
            IFactory factory = new Factory(settings);
            ILog logger = factory.NewLogInstance();
            string exceptionMessage = string.Empty;
            if (e != null)
            {
                exceptionMessage = e.ToString();
            }
            else
            {
                exceptionMessage = errorMessage;
            }
            logger.Trace(exceptionMessage);
            string reason = factory.NewServerInstance().getErrorReasonForServerFailure(exceptionMessage);
            if (!string.IsNullOrEmpty(reason))
            {
                throw new System.Exception(reason);
            }
        }


        /// <summary>
        /// Posts the request as UTF-8 JSON to step1 and handles the outcome the same way InitClaim
        /// does.
        /// </summary>
        public ClaimStepOneResponse ClaimStepOne(ISettings settings, ClaimStepOneRequest request)
        {
            ClaimStepOneResponse stepOneResponse = null;
            Uri requestURI = new Uri(m_BaseURL + "/api/rest/profiles/claim/step1");

            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            HttpResponseMessage response = null;
            string strResult;
            try
            {
                response = m_Client.PostAsync(requestURI, httpContent).Result;
            }
            catch (System.Exception e)
            {
                HandleClaimServerError(settings, e);
                throw new System.Exception(e.ToString());
                
            }

            strResult = response.Content.ReadAsStringAsync().Result;
            if (response.IsSuccessStatusCode)
            {
                // TypeNameHandling None ignores type metadata in the body, and NullValueHandling
                // Ignore leaves properties at their defaults when the JSON holds nulls.
                stepOneResponse = JsonConvert.DeserializeObject<ClaimStepOneResponse>(strResult, 
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
            }
            else
            {
                HandleClaimServerError(settings, null, strResult);
                stepOneResponse = new ClaimStepOneResponse { Success = false };
            }

            return stepOneResponse;
        }

        /// <summary>
        /// The out flags report which question sets the server's challengeSetup holds. Both are
        /// false unless a 2xx response has a non-empty body, and either or both can be true.
        /// </summary>
        public ClaimStepTwoResponse ClaimStepTwo(ISettings settings, ClaimStepTwoRequest request, out bool IsUserQuestion, out bool IsHelpDeskQuestion)
        {
            bool bIsUserQuestion = false;
            bool bIsHelpDeskQuestion = false;
            ClaimStepTwoResponse stepTwoResponse = null;
            Uri requestURI = new Uri(m_BaseURL + "/api/rest/profiles/claim/step2");

            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            HttpResponseMessage response = null;
            string strResult;
            try
            {
                response = m_Client.PostAsync(requestURI, httpContent).Result;
            }
            catch (System.Exception e)
            {
                HandleClaimServerError(settings, e);
                throw new System.Exception(e.ToString());
            }

            strResult = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                // An empty 2xx body is treated as success without deserializing.
                if (!string.IsNullOrEmpty(strResult))
                {
                    stepTwoResponse = JsonConvert.DeserializeObject<ClaimStepTwoResponse>(strResult, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    if (stepTwoResponse.challengeSetup != null && stepTwoResponse.challengeSetup.userQuestions != null)
                    {
                        bIsUserQuestion = true;
                    }
                    if (stepTwoResponse.challengeSetup != null && stepTwoResponse.challengeSetup.helpdeskQuestions != null)
                    {
                        bIsHelpDeskQuestion = true;
                    }
                }
                else
                {
                    stepTwoResponse = new ClaimStepTwoResponse { Success = true };
                }
            }
            else
            {
                // A non-2xx response with a body is still deserialized so its fields reach the
                // caller, but Success is forced to false. Only an empty error body goes to the
                // error handler.
                if (!string.IsNullOrEmpty(strResult))
                {
                    stepTwoResponse = JsonConvert.DeserializeObject<ClaimStepTwoResponse>(strResult, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    stepTwoResponse.Success = false;
                }
                else
                {
                    HandleClaimServerError(settings, null, strResult);
                    stepTwoResponse = new ClaimStepTwoResponse { Success = false };
                }
            }

            // Runs on every path that returns, so callers can tell, for example, a 400 with
            // details from a 500 with no body.
            stepTwoResponse.StatusCode = response.StatusCode;

            IsUserQuestion = bIsUserQuestion;
            IsHelpDeskQuestion = bIsHelpDeskQuestion;

            return stepTwoResponse;
        }

        /// <summary>
        /// Returns true only for 204 No Content; another 2xx code such as 200 gives false, and a
        /// non-2xx code gives false without throwing.
        /// </summary>
        public bool ClaimStepThree(ISettings settings, ClaimStepThreeRequest request)
        {
            bool bResult = false;
            string exceptionMsg = string.Empty;

            Uri requestURI = new Uri(m_BaseURL + "/api/rest/profiles/claim/step3");

            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            HttpResponseMessage response = null;
            try
            {
                response = m_Client.PostAsync(requestURI, httpContent).Result;
            }
            catch (System.Exception e)
            {
                // Unlike the other steps, this does not ask the server for a failure reason. The
                // message is kept and thrown after the response check, which skips the null
                // response left by the failed post.
                IFactory factory = new Factory(settings);
                ILog logger = factory.NewLogInstance();

                logger.Trace(e.ToString());
                exceptionMsg = e.Message;
            }

            if (response != null && response.IsSuccessStatusCode)
            {
                bResult = response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }

            if (!string.IsNullOrEmpty(exceptionMsg))
            {
                throw new System.Exception(exceptionMsg);
            }

            return bResult;
        }
    }
}
