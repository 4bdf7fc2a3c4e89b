/*
 * Calls a server's forgot-username REST endpoints over HTTP. A GET fetches the initial settings,
 * and a POST asks the server to send the username by email or SMS. InitForgotUsername builds a
 * logger and a client from the settings and keeps the client and base URL in fields. It sends
 * failures through HandleForgotUsernameServerError, which logs the raw text and throws when the
 * server API maps that text to a reason. SendUsername builds its own client from the v2 path and
 * disposes of it on exit.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using ZALNERO.ForgotUsername;
using ZALNERO.ForgotUsername.JSON;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;

namespace ZALNERO.Server.ForgotUsername
{
    public class Rest : IForgotUsernameAPI
    {
        #region member vars

        private HttpClient m_Client;
        private string m_BaseURL = "";
        private ILog _log;

        #endregion

        public ForgotUsernameInitResponse InitForgotUsername(ISettings settings)
        {
            IFactory factory = new Factory(settings);
            _log = factory.NewLogInstance();
            
            ForgotUsernameInitResponse results = null;
            // get endpoint setup
            Uri endPoint;
            m_Client = APISecurity.GetServerFromURI(settings, "/api/rest/forgotUsername",
                                                                 out endPoint);
            m_BaseURL = APISecurity.GetBaseURL(settings);

            // then actually do the GET
            HttpResponseMessage response = null;
            try
            {
                _log.Debug("Get settings from server...attempt");
                // .Result blocks until the GET completes; a transport failure raised here goes to
                // the catch below.
                response = m_Client.GetAsync(endPoint).Result;
                _log.Debug("Get settings from server...complete");
            }
            catch (Exception ex)
            {
                HandleForgotUsernameServerError(settings, ex);
                // The handler returns normally when it finds no mapped reason, so this throw makes
                // sure the call still fails, carrying the full exception text.
                throw new Exception(ex.ToString());
            }

            // The body is read before the status check so that its text can be passed to the
            // handler as the error message on failure.
            var responseBody = response.Content.ReadAsStringAsync().Result;
            if (response != null && response.IsSuccessStatusCode)
            {
                results = JsonConvert.DeserializeObject<ForgotUsernameInitResponse>(responseBody);
            }
            else
            {
                HandleForgotUsernameServerError(settings, null, responseBody);
                // This is reached only when the handler recognised no reason in the body, so
                // callers get Success false instead of an exception.
                results = new ForgotUsernameInitResponse { Success = false };
            }
            return results;
        }

        /// <summary>
        /// This method goes through the possible server failures and handles them
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="e"></param>
        /// <param name="errorMessage"></param>
        private void HandleForgotUsernameServerError(ISettings settings, Exception e, string errorMessage = "")
        {
            Factory f = new Factory(settings);
            ILog log = f.NewLogInstance();
            string exceptionMessage = string.Empty;
            // A non-null exception wins, and errorMessage is used only when e is null.
            if (e != null)  // its an exception we need
            {
                exceptionMessage = e.ToString();
            }
            else  // its text, we can get it, just pass it in
            {
                exceptionMessage = errorMessage;
            }
            // no matter what, log it in raw format.
            log.Trace(exceptionMessage);

            IRapidIdentityAPI srv = f.NewServerInstance();
            // A null or empty reason means the failure text was not recognised, so the method
            // returns without throwing and leaves the outcome to its caller.
            string serverError = srv.getErrorReasonForServerFailure(exceptionMessage);

            if (!string.IsNullOrEmpty(serverError))
            {
                throw new Exception(serverError);
            }
        }

        public bool SendUsername(string forgotUsername, ResponseType methodType, ISettings settings)
        {
            bool result = false;
            var client = APISecurity.GetServerFromURI(settings, "/api/rest/v2/forgotUsername",
                                                                 out var endPoint);

            try
            {                
                var forgotUserNameSend = new ForgotUsernameSend();
                // Exactly one of email or sms is set, which tells the server the channel; a value
                // outside the three listed cases leaves both unset.
                switch (methodType)
                {
                    case ResponseType.Email:
                        forgotUserNameSend.email = forgotUsername;
                        break;
                    case ResponseType.Sms:
                        forgotUserNameSend.sms = forgotUsername;
                        break;
                    case ResponseType.None:
                        throw new InvalidEnumArgumentException(nameof(methodType), (int)methodType, typeof(ResponseType));
                }

                var content = new StringContent(JsonConvert.SerializeObject(forgotUserNameSend), Encoding.UTF8, "application/json");
                HttpResponseMessage response = null;               
                // The catch filter only swallows exceptions whose message is not blank, logging
                // them at trace level; others propagate after the finally block runs.
                try
                {
                    response = client.PostAsync(endPoint, content).Result;
                }
                catch (Exception ex) when (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    IFactory factory = new Factory(settings);
                    var logger = factory.NewLogInstance();
                    logger.Trace(ex.ToString());
                }

                // response stays null when the POST threw and was logged, so result remains false.
                if (response != null && response.IsSuccessStatusCode)
                {
                    var resp = response.Content.ReadAsStringAsync().Result;
                    var results = JsonConvert.DeserializeObject<ForgotUsernameResult>(resp);
                    // The return value is taken directly from the result field of the server's
                    // JSON reply.
                    result = results.result;
                }
            }
            finally
            {
                // Runs on every exit, including the throw for ResponseType.None, so the per-call
                // client is always released.
                client?.Dispose();
            }
            return result;
        }

    }
}
