/*
 * Carries a single settable username string, with a parameterless constructor.
 */
using Newtonsoft.Json;

namespace ZALNERO.Communications
{
    class UsernamePost
    {
        public string username { get; set; }
        public UsernamePost()
        {

        }
    }
}
