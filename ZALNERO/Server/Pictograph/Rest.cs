/*
 * Talks to a REST identity server over HttpClient to run a pictograph challenge. LoadPictures
 * fetches grids of images plus a cookie for a user's policy, and VerifyUser sends the chosen image
 * ids back with that cookie. VerifyUser picks one of two paths by the recovery id. The plain path
 * posts to a pictograph endpoint and adds a claim to the user on success. The recovery path posts
 * to a general authn endpoint and stores the server's next step as session settings on the user's
 * account.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using ZALNERO.Auth.Pictograph;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;

namespace ZALNERO.Server.Pictograph {

    /// <summary>
    /// Shape of the challenge response body: a cookie to send back when verifying, and a jagged
    /// array where each inner array becomes one PictographGrid.
    /// </summary>
    class PictoJSONData
    {
        public string cookie { get; set; }
        public PictoArrayJSONData[][] challenge { get; set; }
    }

    /// <summary>
    /// Body posted by HandleVerifyUser: the user id as target, the picked image ids as choices, and
    /// the cookie returned by LoadPictures.
    /// </summary>
    class PictoResponseData
    {
        public string target { get; set; }
        public string[] choices { get; set; }
        public string cookie { get; set; }
    }

    /// <summary>
    /// Result of the plain verification post; claim is only used when success is true, and is then
    /// added to the user.
    /// </summary>
    class AuthResult
    {
        public bool success { get; set; }
        public string claim { get; set; }
    }

    /// <summary>
    /// Provide a Pictograph object that can communicate with the RapidIdenity server to
    /// provide the interface necessary for use by RISC. This includes getting pictures
    /// to show the user and verifying the picked images.
    /// </summary>
    public class Rest : IPictograph {

        /// <summary>
        /// Get a grid of images that can be used by the Pictograph.
        /// </summary>
        /// <param name="user">User object for which to get new images.</param>
        /// <param name="settings">Describes the authentication server to get images
        /// from and what kind of images to use</param>
        /// <param name="cookie">Any cookie needed as part of the challenge in the
        /// authentication, such as for verification later.</param>
        /// <returns>Set of images along with an indication of what the image is.</returns>
        public PictographGrid[] LoadPictures( IUser user, ISettings settings, out string cookie ) {
            // The log is created up front so the connection and server failures below can be
            // traced.
            ILog log = new Factory( settings ).NewLogInstance();
            // The policy comes from the session account settings; a blank policy ends the call
            // with a null result and an empty cookie before any request is made.
            string policy = user.SessionAccount.GetSettingAsString( "useridentity",
                "ripolicy" );

            if( string.IsNullOrWhiteSpace( policy ) ) {
                cookie = string.Empty;
                return null;
            }

            // {0} takes the user id and {1} the policy; for user id u1 and policy p2 the path ends
            // in challenge/u1/policy/p2.
            string URI = "/api/rest/authn/v1/pictograph/challenge/{0}/policy/{1}";
            using( HttpClient client = APISecurity.GetServerFromURI( settings, URI,
                out Uri RPUri ) ) {
                // The URI handed back by GetServerFromURI still holds the placeholders in its
                // OriginalString, and formatting that string fills them in.
                RPUri = new Uri( string.Format( RPUri.OriginalString, user.UserID, policy ) );

                // Query the URL
                HttpResponseMessage response = null;
                // A failed connection is only traced; response stays null, and the null check
                // below turns that into a null result.
                try {
                    // NOTE: this can throw in some cases where cannot connect
                    response = client.GetAsync( RPUri ).Result;
                }
                catch( Exception e ) {
                    log.Trace( e.ToString() );
                }

                // Report, if you could not connect.
                if( response == null ) {
                    // cookie is an out parameter, so every return path assigns it; callers tell
                    // failure apart by the null grid array.
                    cookie = string.Empty;
                    return null;
                }

                // If response is good, that means the server sent data back.
                if( response.IsSuccessStatusCode ) {
                    // Convert the response JSON data into object.
                    PictoJSONData challengeData = JsonConvert.DeserializeObject<PictoJSONData>(
                        response.Content.ReadAsStringAsync().Result );

                    // The caller must keep this cookie and pass it to VerifyUser with the user's
                    // selection.
                    cookie = challengeData.cookie;
                    // One grid per inner array, in server order; an empty challenge array yields
                    // an empty array rather than null.
                    PictographGrid[] grids = new PictographGrid[challengeData.challenge.Length];

                    // Convert each set of objects to PictoGraphs.
                    for( int i = 0; i < challengeData.challenge.Length; i++ ) {
                        grids[i] = new PictographGrid();

                        // Using data from server, convert to data for this application.
                        foreach( PictoArrayJSONData data in challengeData.challenge[i] ) {
                            // Each server entry is copied into a PictographData holding its url,
                            // id and alt text.
                            IPictographData pdata = new PictographData(
                                data.url, data.id, data.altText );
                            grids[i].Add( pdata );
                        }
                    }

                    return grids;
                }
                else {
                    // On a non-success status the body is read as an error message; the
                    // null-conditional keeps the trace working when the body deserializes to null,
                    // such as an empty body.
                    ErrorMessage error = JsonConvert.DeserializeObject<ErrorMessage>(
                        response.Content.ReadAsStringAsync().Result );
                    log.Trace( "Pictograph load picture server failure: " + error?.message );

                    cookie = string.Empty;

                    return null;
                }
            }
        }

        /// <summary>
        /// Given a set of images, verify that they match what is expected for the user.
        /// </summary>
        /// <param name="user">User object to verify.</param>
        /// <param name="settings">Describes the authentication server to use for the
        /// 'expected' images.</param>
        /// <param name="cookie">Any cookie of the needed answer.</param>
        /// <param name="selectedIDs">List of images that the user selected as what is
        /// expected.</param>
        public bool VerifyUser( IUser user, ISettings settings, string cookie,
            List<string> selectedIDs, string PasswordRecoverid ) {

            // Only an exactly empty recovery id selects the plain verification; any other value,
            // null included, goes to the recovery path.
            if( PasswordRecoverid == string.Empty )
                return HandleVerifyUser( user, settings, cookie, selectedIDs );
            else
                return HandleVerifyRecoveryPasswordUser( user, settings, cookie, selectedIDs,
                    PasswordRecoverid );
        }

        /// <summary>
        /// Posts the selection with claim=true and returns the server's success flag. It returns
        /// false on a non-success status and throws when the request itself raised an exception
        /// with a message.
        /// </summary>
        public bool HandleVerifyUser( IUser user, ISettings settings, string cookie,
            List<string> selectedIDs ) {

            bool result = false;
            string message = string.Empty;

            using( HttpClient client = APISecurity.GetServerFromURI( settings,
                "/api/rest/authn/v1/pictograph?claim=true", out Uri rpUri ) ) {

                PictoResponseData request = new PictoResponseData() {
                    target = user.UserID,
                    cookie = cookie,
                    choices = selectedIDs.ToArray()
                };

                // Json.NET writes the property names as declared above, and the body is sent as
                // UTF-8 JSON.
                StringContent content = new StringContent(
                    JsonConvert.SerializeObject( request ), Encoding.UTF8, "application/json" );

                // Query the URL
                HttpResponseMessage httpResponse = null;
                try {
                    httpResponse = client.PostAsync( rpUri, content ).Result;
                }
                catch( Exception e ) {
                    // The log is only built on this error path.
                    ILog log = new Factory( settings ).NewLogInstance();
                    log.Trace( e.ToString() );
                    // Holding the message instead of rethrowing lets the else branch below log the
                    // null response first. The error is then raised as a plain Exception that
                    // carries only the text.
                    message = e.Message; // Let the framework report the error.
                }

                // Check that the server gave a proper response.
                if( httpResponse != null && httpResponse.IsSuccessStatusCode ) {

                    AuthResult authResult = JsonConvert.DeserializeObject<AuthResult>(
                        httpResponse.Content.ReadAsStringAsync().Result );

                    // A success status alone is not enough; the success flag in the body decides
                    // the result.
                    result = authResult.success;

                    // Successful! Add a permanent claim to the session.
                    if( result )
                        APISecurity.AddClaim( user, authResult.claim );
                }
                else {
                    // Log a server failure.
                    APISecurity.LogInvalidResponse( user, settings, httpResponse );
                }

                // Raised inside the using block, so the client is still disposed as the exception
                // leaves.
                if( !string.IsNullOrEmpty( message ) )
                    throw new System.Exception( message );
            }

            return result;
        }
        /// <summary>
        /// Verifies the pictograph step of the recovery named by PasswordRecoverid, then reads
        /// which authentication the server asks for next and records it in the session. Returns
        /// false when the request fails, when the response type isn't an AuthenticationType name,
        /// or when a password challenge follows. Returns true for the other handled types.
        /// </summary>
        public bool HandleVerifyRecoveryPasswordUser( IUser user, ISettings settings, string cookie,
            List<string> selectedIDs, string PasswordRecoverid ) {

            // Uses the base URL and HttpClient held statically by ForgotViewModelBase; this method
            // does not own the client and does not dispose it.
            string baseurl = ForgotViewModelBase.baseurl;
            HttpClient client = ForgotViewModelBase.client;
            string step = string.Empty;
            HttpResponseMessage httpResponse = null;

            ForgotAuthnStepOneResponse forgotAuthnStepOneResponse = null;
            ForgotAuthnStepTwoResponse forgotAuthnStepTwoResponse = null;

            // The inner step carries the type challenge and the selected ids; the outer request
            // tags the step as pictograph and names the recovery by its id.
            RequestStepPictograph requestStepPictograph = new RequestStepPictograph{
                type = StatusType.challenge.ToString(),
                imageIds = selectedIDs
            };

            ForgotAuthnStepTwoRequestPictograpph forgotAuthnStepTwoPictograpph = new ForgotAuthnStepTwoRequestPictograpph {
                type = StatusType.pictograph.ToString(),
                id = PasswordRecoverid,
                step = requestStepPictograph
            };

            // This endpoint is built by joining the shared base URL, not through APISecurity as in
            // the plain path.
            Uri rpUri = new Uri( baseurl + "/api/rest/authn");
            StringContent content = new StringContent(
            JsonConvert.SerializeObject( forgotAuthnStepTwoPictograpph ), Encoding.UTF8, "application/json" );

            // Query the URL
            try {
                // Exceptions are only traced, not rethrown; httpResponse stays null and the parse
                // below makes the method return false.
                httpResponse = client.PostAsync( rpUri, content ).Result;
            }
            catch( Exception e ) {
                ILog log = new Factory( settings ).NewLogInstance();
                log.Trace( e.ToString() );
            }

            // If response is good, that means the server sent data back.
            if( httpResponse != null && httpResponse.IsSuccessStatusCode ) {

                forgotAuthnStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>( httpResponse.Content.ReadAsStringAsync().Result );

                if( forgotAuthnStepOneResponse != null ) {
                    // step prefers the nested step's type and falls back to the top-level type
                    // when there is no nested step; only the password case reads it.
                    step = forgotAuthnStepOneResponse.step != null ? forgotAuthnStepOneResponse.step.type : forgotAuthnStepOneResponse.type;
                }
                else
                    step = string.Empty;
            }

            // This is null when the request failed or the status was not a success, which makes
            // Enum.Parse throw and the method return false.
            string selectionType = forgotAuthnStepOneResponse?.type;
            AuthenticationType authenticationType = AuthenticationType.none;

            try {
                // The parse is case-sensitive, so the server type must match the enum member
                // names exactly, e.g. "authzCode" and "authySoftIdPush".
                authenticationType = (AuthenticationType) Enum.Parse( typeof( AuthenticationType ), selectionType );
            }
            catch( Exception ) {
                return false;
            }

            switch( authenticationType ) {
                case AuthenticationType.password:
                    // The comparison ignores case, so a step type of Challenge also matches.
                    if( step.ToLower() == StatusType.challenge.ToString().ToLower() ) {
                        user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                        user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.password.ToString() );
                        // The body is parsed again to get the step's challenges and the recovery
                        // id to continue with.
                        forgotAuthnStepOneResponse = JsonConvert.DeserializeObject<ForgotAuthnStepOneResponse>( httpResponse.Content.ReadAsStringAsync().Result );
                        user.SessionAccount.SetSettingAsString( "useridentity", "challenges", JsonConvert.SerializeObject( forgotAuthnStepOneResponse.step.challenges ) );
                        user.SessionAccount.SetSettingAsString( "useridentity", "passwordrecoveryid", forgotAuthnStepOneResponse.id );
                        // Returns false although the post succeeded; the stored challenges and id
                        // describe the password step that follows.
                        return false;
                    }
                    else
                        return true;
                // Each of response, token, question, pictograph and authzCode sets the queue and
                // recover flags true and stores its own name as mfaauthtype.
                case AuthenticationType.response:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.response.ToString() );
                    return true;
                case AuthenticationType.token:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.token.ToString() );
                    return true;
                case AuthenticationType.question:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.question.ToString() );
                    return true;
                case AuthenticationType.attribute:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    // The attribute case also keeps the response type, the step type and the
                    // step's challenge questions as JSON.
                    user.SessionAccount.SetSettingAsString( "useridentity", "type", forgotAuthnStepOneResponse.type );
                    user.SessionAccount.SetSettingAsString( "useridentity", "steptype", forgotAuthnStepOneResponse.step.type );
                    user.SessionAccount.SetSettingAsString( "useridentity", "challangequestions", JsonConvert.SerializeObject( forgotAuthnStepOneResponse.step.challengeQuestions ) );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.attribute.ToString() );
                    return true;
                case AuthenticationType.pictograph:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.pictograph.ToString() );
                    return true;
                case AuthenticationType.authzCode:
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", true );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", true );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.authzCode.ToString() );
                    return true;
                case AuthenticationType.authySoftIdPush:
                    // Push approval sets the queue and recover flags false and keeps the recovery
                    // token from the body.
                    user.SessionAccount.SetSettingAsBool( "useridentity", "ismfaforgotinqueue", false );
                    forgotAuthnStepTwoResponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>( httpResponse.Content.ReadAsStringAsync().Result );
                    user.SessionAccount.SetSettingAsString( "useridentity", "recoverytoken", forgotAuthnStepTwoResponse.recoveryToken );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "mfapasswordrecover", false );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", AuthenticationType.authySoftIdPush.ToString() );
                    return true;
                case AuthenticationType.policyagreement:
                    // The agreement's id, title, message, body and required flag go into a
                    // UserAgreementAuthn stored as JSON with read set to false. mfaauthtype is
                    // cleared to an empty string.
                    forgotAuthnStepTwoResponse = JsonConvert.DeserializeObject<ForgotAuthnStepTwoResponse>( httpResponse.Content.ReadAsStringAsync().Result );
                    user.SessionAccount.SetSettingAsString( "useridentity", "forgotpolicyagreementtype", AuthenticationType.policyagreement.ToString() );
                    user.SessionAccount.SetSettingAsString( "useridentity", "useragreementid", forgotAuthnStepTwoResponse.id );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "useragreementeverytime", forgotAuthnStepTwoResponse.agreementRequired );
                    user.SessionAccount.SetSettingAsBool( "useridentity", "isforgotpolicyagreement", true );
                    UserAgreementAuthn userAgreementAuthn = new UserAgreementAuthn { id = forgotAuthnStepTwoResponse.id, title = forgotAuthnStepTwoResponse.title, agreementMessage = forgotAuthnStepTwoResponse.agreementMessage, agreementRequired = forgotAuthnStepTwoResponse.agreementRequired, body = forgotAuthnStepTwoResponse.body, read = false };
                    user.SessionAccount.SetSettingAsString( "useridentity", "useragreementauthn", JsonConvert.SerializeObject( userAgreementAuthn ) );
                    user.SessionAccount.SetSettingAsString( "useridentity", "mfaauthtype", "" );
                    return true;
                // none, and any member not listed, returns false without changing the session.
                default:
                    return false;
            }
        }

    }

}
