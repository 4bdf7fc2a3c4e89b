using System;
using System.Net.Http;
using System.Net.Http.Headers;
using ZALNERO.Interfaces;

namespace ZALNERO.RapidIdentityAPI
{
    /// <summary>
    /// The identity server's address and key from the configuration, and the claims a user earns.
    /// </summary>
    public static class APISecurity
    {
        public const string KEY_API_KEY = "APIKey";

        public static string GetBaseURL(ISettings settings)
        {
            return settings.GetSettingAsString(CommunicationSettings.SEC_COMMUNICATIONS, CommunicationSettings.Rest_URL).TrimEnd('/');
        }

        /// <summary>
        /// A client that sends the API key, and the full address of the given path.
        /// </summary>
        public static HttpClient GetServerFromURI(ISettings settings, string path, out Uri uri)
        {
            uri = new Uri(GetBaseURL(settings) + path);
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                settings.GetSettingAsString(CommunicationSettings.SEC_COMMUNICATIONS, KEY_API_KEY));
            return client;
        }

        /// <summary>
        /// Stores the claim as the next "Authenication Claims/claimNN" of the session.
        /// </summary>
        public static void AddClaim(IUser user, string claim)
        {
            ISettings session = user.SessionAccount;
            int count = session.GetSettingAsInt32(ClaimSettings.ClaimsSection, ClaimSettings.NumberofClaims) + 1;
            session.SetSettingAsString(string.Format(ClaimSettings.ClaimID, count), ClaimSettings.ClaimValue, claim);
            session.SetSettingAsInt32(ClaimSettings.ClaimsSection, ClaimSettings.NumberofClaims, count);
        }

        public static void LogInvalidResponse(IUser user, ISettings settings, HttpResponseMessage response)
        {
            // The clients pass a null response when the request itself failed (already traced).
            if (response == null) return;
            string body = response.Content == null ? string.Empty : response.Content.ReadAsStringAsync().Result;
            new Factory(settings).NewLogInstance().Error(string.Format("{0} {1} for user {2}: {3}",
                (int)response.StatusCode, response.RequestMessage == null ? string.Empty : response.RequestMessage.RequestUri.ToString(),
                user == null ? string.Empty : user.UserID, body));
        }

        public static void WipeArray(ref byte[] data)
        {
            if (data != null)
            {
                Array.Clear(data, 0, data.Length);
            }
            data = null;
        }
    }
}
