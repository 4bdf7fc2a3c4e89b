using ZALNERO.Auth.Fido;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;

namespace ZALNERO.Server.Fido
{
    /// <summary>
    /// ZALNERO.Auth.Fido.FidoAPI Vendor PlugIn Implementation for the Reference Client / Server
    /// models.
    /// 
    /// This implementation uses REST queries to the server for data.
    /// </summary>
    public class Rest : IFidoAPI
    {
        /// <summary>
        /// Queries the Fido server for an object representation of a JSON string object.
        ///
        /// Only handles 1 call meaning it's expected to have all data passed in during the call. No
        /// callstate; here.
        /// </summary>
        /// <param name="user">Interface to IUser passed from Auth Controller</param>
        /// <param name="settings">ZALNERO Settings Interface</param>
        /// <param name="deviceNotRegisteredMessage">This can return status information about why we couldn't load the device</param>
        /// <returns>ResponseJSON response; or NULL if there was a problem.</returns>
        public FidoInit.ResponseJSON GetDeviceDetails(IUser user, ISettings settings, out string deviceNotRegisteredMessage)
        {
            FidoInit.ResponseJSON response = null;
            deviceNotRegisteredMessage = string.Empty;

            // Logging goes through a logger built from the caller's settings, so whatever the
            // settings configure decides where this method's trace and debug output ends up.
            ILog logger = new Factory(settings).NewLogInstance();

            string riLoginPolicy = user.SessionAccount.GetSettingAsString("useridentity", "ripolicy");
            if (string.IsNullOrWhiteSpace(riLoginPolicy))
            {
                response = null;
            }

            string url = "/api/rest/authn/v1/fido/challenge/{0}/policy/{1}";
            HttpClient server = APISecurity.GetServerFromURI(settings, url, out Uri uri);

            try
            {
                // The route template holds {0} and {1}, filled here with the user ID and the login
                // policy; a blank policy still goes into the path.
                uri = new Uri(string.Format(uri.OriginalString, user.UserID, riLoginPolicy)); // careful we don't expose too much here            

                HttpResponseMessage responseMessage = null;
                try
                {
                    // Blocks on the request; a thrown transport error is only traced and leaves
                    // responseMessage null, so the method returns null without a message.
                    responseMessage = server.GetAsync(uri).Result;
                }
                catch (Exception ex)
                {
                    logger.Trace(ex.ToString());
                }


                if (responseMessage != null && responseMessage.IsSuccessStatusCode)
                {
                    // The body is parsed twice: the outer Response carries responseJSON as a
                    // string, which is then parsed into the challenge options.
                    FidoInit.ResponseJSON responseJSON = JsonConvert.DeserializeObject<FidoInit.ResponseJSON>(JsonConvert.DeserializeObject<FidoInit.Response>(responseMessage.Content.ReadAsStringAsync().Result).responseJSON);

                    if (responseJSON != null)
                    {
                        try
                        {
                            // handle the no FIDO device case
                            if (responseJSON.publicKeyCredentialRequestOptions.allowCredentials.Count > 0)
                            {
                                // remove windows platform 
                                responseJSON.publicKeyCredentialRequestOptions.allowCredentials.RemoveAll(x => x.transports != null && x.transports.Length > 0 && x.transports[0].Equals("internal"));

                                // When every credential was internal, the user has no usable
                                // external key; the caller gets null plus the not-registered
                                // message.
                                if (responseJSON.publicKeyCredentialRequestOptions.allowCredentials.Count > 0 && responseJSON.publicKeyCredentialRequestOptions.allowCredentials != null)
                                {
                                    response = responseJSON;
                                }
                                else
                                {
                                    deviceNotRegisteredMessage = "The authenticating user has no registered device";
                                }
                            }
                            else
                            {
                                // An empty list from the server logs this but returns null with an
                                // empty message, unlike the filtered-to-empty case.
                                logger.Debug("No fido device found");
                            }
                        }
                        catch(Exception ex)
                        {
                            logger.Debug(ex.ToString());
                        }
                    }
                }
                else if (responseMessage != null) // we need to check to see if device found
                {
                    // A failure body that is not an ErrorMessage throws here, out of this method.
                    ErrorMessage errorMessage = JsonConvert.DeserializeObject<ErrorMessage>(responseMessage.Content.ReadAsStringAsync().Result); // not much we can do here, but this will throw an exception if we cannot cast the object.

                    logger.Trace("Device details server failure: " + errorMessage?.message);

                    // The server answers Forbidden when the user has no registered key; other
                    // failure codes give no message.
                    if (responseMessage.StatusCode == HttpStatusCode.Forbidden)
                    {
                        deviceNotRegisteredMessage = "The authenticating user has no registered device";
                    }

                    response = null;
                }

                return response;
            }
            finally
            {
                // The client is disposed on every path, including the early return and any
                // exception.
                server?.Dispose();
            }
        }
    }
}
