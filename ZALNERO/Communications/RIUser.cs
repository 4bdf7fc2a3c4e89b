/*
 * Groups a RestUser, a claim string and a list of RestAuthPolicies.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace ZALNERO.Communications
{
    class RIUser
    {
        public RestUser user { get; set; }
        public string claim { get; set; }
        /// <summary>
        /// Newtonsoft.Json reads and writes this list under the JSON name authenticationPolicies.
        /// </summary>
        [JsonProperty("authenticationPolicies")]
        public List<RestAuthPolicies> authPoliciesList { get; set; }
        
        public RIUser()
        {

        }
    }
}
