/*
 * Holds one settable error text and nothing else.
 */
using Newtonsoft.Json;

namespace ZALNERO.Communications
{
    class ErrorMessage
    {
        public string Message { get; set; }
        public ErrorMessage()
        {

        }    
    }
}
