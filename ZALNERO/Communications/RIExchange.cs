/*
 * Two plain data holders: an account that pairs a RestUser with password and token strings, and a
 * claim set of strings tied to a target string.
 */
using Newtonsoft.Json;

namespace ZALNERO.Communications
{
    class RestExchangeAccount
    {
        public RestUser user { get; set; }
        public string password { get; set; }
        public string token { get; set; }
        

        public RestExchangeAccount()
        {

        }

    }
    class ClaimExchange
    {
        public string target { get; set; }
        public string[] claims { get; set; }
        public ClaimExchange()
        {

        }
    }
}
