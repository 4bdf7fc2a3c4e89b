using System.Collections.Generic;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Fido
{
    public interface IFidoAPI
    {
        FidoInit.ResponseJSON GetDeviceDetails(IUser user, ISettings settings, out string deviceNotRegisteredMessage);
    }

    /// <summary>
    /// The FIDO challenge reply: responseJSON is a JSON string holding the assertion options.
    /// </summary>
    public class FidoInit
    {
        public class Response
        {
            public string responseJSON { get; set; }
        }

        public class ResponseJSON
        {
            public PublicKeyCredentialRequestOptions publicKeyCredentialRequestOptions { get; set; }
        }

        public class PublicKeyCredentialRequestOptions
        {
            public string challenge { get; set; }
            public int timeout { get; set; }
            public string rpId { get; set; }
            public string userVerification { get; set; }
            public List<AllowCredential> allowCredentials { get; set; }
        }

        public class AllowCredential
        {
            public string type { get; set; }
            public string id { get; set; }
            public string[] transports { get; set; }
        }

        /// <summary>
        /// An assertion read from a key offline: the key's CTAP status and whether its signature checked out.
        /// </summary>
        public class ResponseData
        {
            public int status { get; set; }
            public bool verified { get; set; }
        }
    }
}
