using System.Collections.Generic;
using ZALNERO.Interfaces;
using ZALNERO.Auth.Password;
using ZALNERO.Auth.Portal;
using ZALNERO.Auth.SMS;
using ZALNERO.Auth.PingMe;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Auth.CredUI.CP.BasePlugin;
using ZALNERO.Auth.Duo;
using ZALNERO.Auth.Email;
using ZALNERO.Auth.OTP;
using ZALNERO.Forgot;

namespace ZALNERO.Auth.CredUI.CP
{
    public class PluginManager
    {
        /// <summary>
        /// Static state shared by all calls. Each InitializePlugin call overwrites the user and
        /// server.
        /// </summary>
        private static IUser _user;
        private static IRapidIdentityAPI _server;
        private static ISettings _clientConfig;

        /// <summary>
        /// Initializes the static utility class to be used later, parameters required are:
        /// user
        /// server
        /// selectedPolicyMethod
        /// </summary>
        /// <param name="user">verified user by the API or receieved by the form</param>
        /// <param name="server">the API used to do the authentication.</param>
        /// <param name="selectedPolicyMethod">the policy index and the method selected to do the authentication</param>
        /// <returns>true when all parameters are set and we are ready to authenticate, false when one parameter is missing</returns>
        public static bool InitializePlugin(IUser user, IRapidIdentityAPI server, KeyValuePair<int, AuthenticationType> selectedPolicyMethod)
        {
            //the critical params we need to initialize are User and API
            if ((user == null) || (server == null))
            {
                return false;
            }

            _user = user;
            _server = server;
            // The configuration is loaded on the first successful call only, then reused for the
            // life of the process.
            if (_clientConfig == null)
            {
                _clientConfig = new RapidIdentityAPI.Factory(@"Server.configuration").CurrentConfiguration();
            }

            // A user with no policies always goes through plain password checking, whatever method
            // was passed in.
            if (user.AuthPolicies.Count == 0) // Normal Password Authentication
            {
                return VerifyPassword();
            }
            // The Key is used as an index into AuthPolicies, so it must be in range or the indexer
            // will fail.
            IAuthPolicies method = user.AuthPolicies[selectedPolicyMethod.Key];
            // The method is recorded before the check runs, so it is appended even if the check
            // later fails or is cancelled.
            user.AuthenticatedWith.Append(method.GetPolicyByMethod(selectedPolicyMethod.Value.ToString()));
            switch (selectedPolicyMethod.Value)
            {
                case AuthenticationType.Duo:
                    return VerifyDuo();

                case AuthenticationType.Password:
                    return VerifyPassword();

                case AuthenticationType.PingMe:
                    return VerifyPingMe();

                case AuthenticationType.PortalChallenge:
                    return VerifyPortal();

                case AuthenticationType.SMS:
                    return VerifySMS();

                case AuthenticationType.Email:
                    return VerifyEmail();

                case AuthenticationType.TOTP:
                    return VerifyTOTP();

                // An unrecognized type fails without showing anything to the user.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the Duo plugin to verify the user.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyDuo()
        {
            // The as-cast yields null on a type mismatch, and Run would then be handed a null API.
            IDuoAPI API = _server.GetDuoAPI() as IDuoAPI;
            return new DuoPlugin(_user, API, _clientConfig).Run();
        }

        /// <summary>
        /// Runs the password plugin to verify the user.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyPassword()
        {
            IPasswordAPI API = _server.GetPasswordAPI() as IPasswordAPI;
            return new PasswordPlugin(_user, API, _clientConfig).Run();
        }

        /// <summary>
        /// Runs the PingMe plugin to verify the user.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyPingMe()
        {
            IPingMeAPI API = _server.GetPingMeAPI() as IPingMeAPI;
            return new PingMePlugin(_user, API, _clientConfig).Run();
        }

        /// <summary>
        /// Gets the user's challenge questions and runs the portal plugin to verify the user.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyPortal()
        {
            IPortalAPI API = _server.GetPortalAPI() as IPortalAPI;
            List_Challenge_Question usersQuestions = API.GetChallengeQuestions(_user, _clientConfig);

            // A null result and an empty question list both end in the same message with a false
            // result.
            if ((usersQuestions != null) && (usersQuestions.questions.Count > 0))
            {
                return new PortalPlugin(usersQuestions.questions, _user, API, _clientConfig).Run();
            }
            else
            {
                BasicMessageBox.Show("No challenge questions set for the user: " + _user.UserDisplayName);
                return false;
            }
        }

        /// <summary>
        /// Sends an SMS code to the user and runs the SMS plugin to verify it.
        /// </summary>
        /// <returns></returns>
        public static bool VerifySMS()
        {
            ISMSAPI API = _server.GetSMSAPI() as ISMSAPI;
            // The first code is sent before the dialog opens. If sending fails the dialog never
            // opens.
            if (API.SendSMS(_user, _clientConfig))
            {
                return new SMSPlugin(_user, API, _clientConfig).Run();
            }
            else
            {
                BasicMessageBox.Show(GetServerUnavailableErrorMessage("SMS"));
                return false;
            }

        }

        /// <summary>
        /// Sends an email confirmation to the associated email address on file.
        /// </summary>
        public static bool VerifyEmail()
        {
            IEmailAPI API = _server.GetEmailAPI() as IEmailAPI;
            if (API.SendEmail(_user, _clientConfig))
            {
                return new EmailPlugin(_user, API, _clientConfig).Run();
            }
            else
            {
                BasicMessageBox.Show(GetServerUnavailableErrorMessage("Email"));
                return false;
            }

        }


        /// <summary>
        /// Runs the TOTP plugin to verify the user's passcode.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyTOTP()
        {
            IOTPAPI API = _server.GetOTPAPI() as IOTPAPI;
            return new TOTPPlugin(_user, API, _clientConfig).Run();
        }

        /// <summary>
        /// Get the error message when the server is unavailable.
        /// </summary>
        /// <param name = "authMethodName" > the name of the method trying to be used, if any</param>
        private static string GetServerUnavailableErrorMessage(string authMethodName = "")
        {
            // An empty or whitespace name falls back to the generic server message.
            return (string.IsNullOrWhiteSpace(authMethodName)) ?
                "Server may be unavailable." :
                $"Unable to send {authMethodName} authentication code. Server may be unavailable.";
        }
    }
}
