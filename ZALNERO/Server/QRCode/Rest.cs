/*
 * Checks scanned QR code data against a REST endpoint and, on success, attaches the claim the
 * server returns to the user. VerifyUser wraps the data in a QRPost and posts it as JSON. A
 * successful body is read into QRCode and QRCodeUser, and the scanned identity is compared with
 * the user's ID. An empty ID is filled from the scan; a different ID leads to a trial on a deep
 * copy of the user and a false result; otherwise the claim is added and true is returned. Failure
 * bodies are logged and may become an exception carrying the server's reason.
 */
namespace ZALNERO.Server.QRCode
{
    using ZALNERO.Auth.QRCode;
    using ZALNERO.Interfaces;
    using ZALNERO.RapidIdentityAPI;
    using Newtonsoft.Json;
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Text;

    /// <summary>
    /// Newtonsoft.Json fills these properties from the user object inside a successful response
    /// body.
    /// </summary>
    class QRCodeUser
    {
        public string id
        {
            get;
            set;
        }

        public string dn
        {
            get;
            set;
        }


        public string username
        {
            get;
            set;
        }

        public string firstName
        {
            get;
            set;
        }

        public string lastName
        {
            get;
            set;
        }

        public string email
        {
            get;
            set;
        }

        public string distinguisher
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Target type for a successful response body; claim is later handed to APISecurity.AddClaim.
    /// </summary>
    class QRCode
    {
        public QRCodeUser user
        {
            get;
            set;
        }

        public string claim
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Request body; it serializes to a JSON object with a single data property holding the scanned
    /// text.
    /// </summary>
    class QRPost
    {
        public string data
        {
            get;
            set;
        }
    }

    public class Rest : IQRCode
    {

        /// <summary>
        /// Returns true only when the server accepts the data and the scanned ID matches, or is
        /// adopted as, the user's ID. Returns false on a mismatch, or on a failure response for
        /// which no reason is found. Throws when the post fails or when the server gives a reason.
        /// </summary>
        public bool VerifyUser(IUser user, string QRCodeData, ISettings settings)
        {
            Boolean result = false;

            IFactory factory = new Factory(settings);

            var logger = factory.NewLogInstance();
            logger.Debug("Setting security protocol...attempt");
            // This setting applies to the whole process, not just this request, and is made before
            // the client is obtained.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            logger.Debug($"Setting security protocol...complete: {ServicePointManager.SecurityProtocol}");
            logger.Debug($"retrieve HttpClient instance for url /api/rest/authn/v1/qr?claim=true");

            HttpClient httpClient;
            Uri postUri;
            // Yields both the client and, through the out parameter, the full URI with the
            // claim=true query.
            httpClient = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/qr?claim=true", out postUri);

            try
            {
                var qrPost = new QRPost();
                qrPost.data = QRCodeData;

                logger.Debug("Serialize data for authentication to: " + postUri.OriginalString);
                var postString = JsonConvert.SerializeObject(qrPost);
                logger.Debug("set StringContent as application/json");
                var content = new StringContent(postString, Encoding.UTF8, "application/json");
                HttpResponseMessage response = null;
                try
                {
                    logger.Debug("Post async...attempt");
                    // .Result blocks until the post finishes, and errors surface wrapped in an
                    // AggregateException. The catch rethrows them after logging, so callers see an
                    // exception instead of false.
                    response = httpClient.PostAsync(postUri, content).Result;
                    logger.Debug("Post async...complete");
                }
                catch (Exception ex)
                {
                    logger.Debug("Failed to receive a response from the server: " + ex);
                    logger.Error("Failed to receive a response from the server: " + ex);
                    throw;
                }

                logger.Debug("Check reason object for success");
                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.Debug("Response was successful -- Get server response to request.");
                    //get User ID from response body

                    var qrResponse = JsonConvert.DeserializeObject<QRCode>(response.Content.ReadAsStringAsync().Result);
                    logger.Debug(user?.UserID + " is the `username` ID, and received QRCode id " + qrResponse.user.id);

                    // When no user was entered yet, the scan decides the identity: the username is
                    // stored under useridentity/username and UserID takes the scanned id.
                    // Execution then falls through to add the claim.
                    if (string.IsNullOrWhiteSpace(user.UserID))
                    {
                        var userName = qrResponse.user.username;
                        user.SessionAccount.SetSettingAsString("useridentity", "username", userName);
                        user.UserID = qrResponse.user.id;
                    }
                    else if (user.UserID != qrResponse.user.id)
                    {
                        logger.Debug("user id mismatch - entered user does not match qr id scanned");
                        // If the user had already passed some other credentials, clone the
                        //   user and test if scanned user authenticator succeeds.
                        logger.Debug($"Original User: {user.AuthenticatedWith.Count} methods to validate and {user.SessionAccount.GetSettingAsInt32("Authenication Claims","Count")} claims to test");
                        var api = factory.NewServerInstance();
                        api.Initialize(settings);
                        // Works on a copy so the claim added below, and the exchange attempt,
                        // leave the original user untouched.
                        var userCopy = (user as ITransfer).DeepCopy() as IUser;
                        try
                        {
                            APISecurity.AddClaim(userCopy, qrResponse.claim);
                            logger.Debug($"Copied User: {userCopy.AuthenticatedWith.Count} methods to validate and {userCopy.SessionAccount.GetSettingAsInt32("Authenication Claims", "Count")} claims to test");
                            // The outcome of the exchange is not used: this branch returns false
                            // whether it succeeds or throws.
                            api.ExchangeClaimForPassword(userCopy);
                            return false;
                        }
                        catch (Exception ex)
                        {
                            logger.Debug($"ExchangeClaimForPassword failed with error {ex}");
                            return false;
                        }
                    }

                    logger.Debug($"have claim? {qrResponse.claim.Length > 0}");

                    // Reached for an ID that matched or was just filled in, so the claim goes onto
                    // the original user.
                    APISecurity.AddClaim(user, qrResponse.claim);

                    result = true;
                }
                else
                {
                    if (response != null && response.Content != null)
                    {
                        logger.Debug("Response was NOT successful -- Get reason for failure.");
                        var errorBody = response.Content.ReadAsStringAsync().Result;
                        APISecurity.LogInvalidResponse(user, settings, response);

                        logger.Debug("failure resonse from server: " + errorBody);

                        var server = factory.NewServerInstance();

                        // A non-empty reason becomes the exception message. An empty one falls
                        // through, and the method returns false.
                        var errorReason = server.getErrorReasonForServerFailure(errorBody);

                        if (!string.IsNullOrEmpty(errorReason))
                        {
                            throw new Exception(errorReason);
                        }
                    }
                    else
                    {
                        // Nothing is thrown here, so the method returns false.
                        logger.Debug("Response is not available - either no response, or no content.");
                    }
                }
            }
            finally
            {
                // Runs on every exit, normal return or exception, so the client is released on
                // each path.
                if (httpClient != null) httpClient.Dispose();
            }

            return result;
        }
    }
}
