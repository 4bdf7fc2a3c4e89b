/*
 * Implements IPasswordAPI over REST calls made synchronously, blocking on each task with .Result.
 * VerifyUser posts the user ID and password to the password authentication endpoint and attaches
 * the returned claim to the user on success. A send failure in VerifyUser is rethrown as a new
 * Exception that carries only the original message. Recover posts the current password to the
 * password reset init endpoint through the client and base URL held statically on
 * ForgotViewModelBase. It then stores the reply and an auth type in the user's session settings.
 */
using System;
using System.Net.Http;
using System.Text;
using ZALNERO.Auth.Password;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;


namespace ZALNERO.Server.Password {

    public class Rest : ZALNERO.Auth.Password.IPasswordAPI {

        /// <summary>
        /// A null user returns false before any logging or HTTP work. A non-success status logs the
        /// response and returns false rather than throwing.
        /// </summary>
        public  bool VerifyUser(IUser user, string password, ISettings settings) {
            var verified = false;

            if (user == null) return verified;
            var sExceptionMessage = string.Empty;

            ILog IAlogger = new Factory(settings).NewLogInstance();
            var client = APISecurity.GetServerFromURI(settings, "/api/rest/authn/v1/password?claim=true", out var uri);
            try {

                StringContent requestBody = new StringContent(JsonConvert.SerializeObject(new PasswordPost {
                    target = user.UserID,
                    password = password
                }), Encoding.UTF8, "application/json");
                // A send failure is traced in full and its message is kept, so the response
                // handling below is skipped and the error is raised again afterwards.
                HttpResponseMessage response = null;
                try {
                    response = client.PostAsync(uri, requestBody).Result;
                } catch (Exception pe) {
                    IAlogger.Trace(pe.ToString());
                    sExceptionMessage = pe.Message;
                }
                if (response != null) {
                    if (response.IsSuccessStatusCode) {
                        var content = response.Content.ReadAsStringAsync().Result;
                        var pr = JsonConvert.DeserializeObject<PasswordResult>(content);
                        verified = pr.success;
                        if (verified) {
                            APISecurity.AddClaim(user, pr.claim);
                        }

                    } else {
                        APISecurity.LogInvalidResponse(user, settings, response);
                    }
                }
                if (!string.IsNullOrEmpty(sExceptionMessage)) {
                    throw new Exception(sExceptionMessage);
                }

            } finally {
                // Runs whether the method returns or throws, so the client created for this call
                // by GetServerFromURI is released.
                client?.Dispose();
            }

            return verified;
        }

        public bool Recover(IUser user, ISettings settings, string password) {
            var rp = new RecoveryPassword();
            rp.currentPassword = password;
            rp.userId = user.UserID;

            var sExceptionMessage = string.Empty;
            // This is a shared static client and base URL, and unlike the client in VerifyUser it
            // is not disposed here.
            var client = ForgotViewModelBase.client;
            var url = ForgotViewModelBase.baseurl;
            var url1 = url + "/api/rest/passwordReset/init";
            var uri = new Uri(url1);
            var requestBody = new StringContent(JsonConvert.SerializeObject(rp),Encoding.UTF8,"application/json");
            HttpResponseMessage response = null;
            try {
                response = client.PostAsync(uri, requestBody).Result;
                if ((response != null) && (response.IsSuccessStatusCode)) {
                    var content = response.Content.ReadAsStringAsync().Result;
                    var resetInitResponse = JsonConvert.DeserializeObject<ForgotPasswordResetInitResponse>(content);
                    // The reset init reply is saved as JSON under useridentity/passwordpolicy, and
                    // mfaauthtype marks the password policy flow, before true is returned.
                    user.SessionAccount.SetSettingAsString("useridentity", "passwordpolicy", JsonConvert.SerializeObject(resetInitResponse));
                    user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", AuthenticationType.RI_PASSWORDPOLICY.ToString());
                    return true;
                }
            } catch (Exception pe) {
                new Factory(settings).NewLogInstance().Trace(pe.ToString());
                sExceptionMessage = pe.Message;
            }                
            return false;
        }
    }
}
