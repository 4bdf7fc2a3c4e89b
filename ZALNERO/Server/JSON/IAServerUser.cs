/*
 * Plain data classes, nested inside IAServerUser, that Newtonsoft.Json turns into and out of JSON
 * bodies. Property names serve as the JSON keys, except for two lists renamed through
 * JsonProperty. RIUser brings together a RestUser, its RestUserStatus and a list of
 * RestAuthPolicies, and each policy holds RestAuthMethod entries. RestExchangeAccount also embeds
 * a RestUser.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZALNERO.Server.JSON
{
    public class IAServerUser
    {
        /// <summary>
        /// Body that carries only a username field.
        /// </summary>
        internal class UsernamePost
        {
            public string username { get; set; }
        }

        internal class RestUser
        {
            public string id { get; set; }
            public string dn { get; set; }
            public string username { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string email { get; set; }
            public string distinguisher { get; set; }
            public List<string> mobileNumbers { get; set; }
            public string alternateEmail { get; set; }
        }

        internal class RestUserStatus
        {
            public bool locked { get; set; }
            public bool disabled { get; set; }
        }

        /// <summary>
        /// Nullable members stay null when the JSON leaves them out, so a reader can tell a missing
        /// setting from false or zero. The non-nullable bools fall back to false instead.
        /// </summary>
        public class RestAuthMethod
        {
            public string type { get; set; }
            public bool enabled { get; set; }
            public bool? exposeAttributes { get; set; }
            public bool? allowChallengeDeferral { get; set; }
            public bool? expirationWarningEnabled { get; set; }
            public int? numToChallenge { get; set; }
            public int? numToChoose { get; set; }
            public bool? useDefaultImagePool { get; set; }
            public List<string> imageIds { get; set; }
            public bool? nativePingMe { get; set; }
            public int? expirationWarningDays { get; set; }
            public int? currentPasswordAgeDays { get; set; }
            public int? passwordMaximumAgeDays { get; set; }
            public bool? mustChange { get; set; }
            public string userAgreementId { get; set; }
            public bool showUserAgreementEveryTime { get; set; }
        }

        internal class RestAuthPolicies
        {
            public string id { get; set; }
            public int version { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public bool enabled { get; set; }
            /// <summary>
            /// Reads and writes the JSON key "methods". Renaming the property without keeping this
            /// attribute would leave the list null after reading.
            /// </summary>
            [JsonProperty("methods")]
            public List<RestAuthMethod> methodsList { get; set; }
            public bool insecureQRIdEnabled { get; set; }
            public bool alwaysFail { get; set; }
            public bool isOfflineAccessPolicy { get; set; }
        }

        internal class RIUser
        {
            public RestUser user { get; set; }
            public string claim { get; set; }
            /// <summary>
            /// Ties the JSON key "authenticationPolicies" to this differently named property.
            /// </summary>
            [JsonProperty("authenticationPolicies")]
            public List<RestAuthPolicies> authPoliciesList { get; set; }
            public List<string> roleIds { get; set; }
            public string upn { get; set; }
            public string adUsername { get; set; }
            public List<string> usernames{ get; set; }
            public RestUserStatus status { get; set; }
        }

        internal class RestExchangeAccount
        {
            public RestUser user { get; set; }
            public string password { get; set; }
            
            public string token { get; set; }
        }

        internal class ClaimExchange
        {
            public string target { get; set; }
            /// <summary>
            /// Serialized as a JSON array, and null when the key is missing.
            /// </summary>
            public string[] claims { get; set; }
        }

        internal class ErrorMessage
        {
            /// <summary>
            /// Newtonsoft matches names without regard to case when reading, so a lower-case
            /// "message" key still fills this property.
            /// </summary>
            public string Message { get; set; }
        }
    }
}
