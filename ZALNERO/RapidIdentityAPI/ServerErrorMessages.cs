/*
 * Builds user-facing server error texts by inserting the shared contact-administrator message into
 * each resource template, recomputed on every read.
 */
using ZALNERO.RapidIdentityAPI.Properties;

namespace ZALNERO.RapidIdentityAPI
{
    public static class ServerErrorMessages
    {
        public static string SERVER_UNAVAILABLE
        {
            get
            {
                // string.Format throws FormatException if a template refers to a placeholder above
                // {0}.
                return string.Format(Resource.msgServerUnavailable, Resource.msgContactAdmin);
            }
        }

        public static string INVALID_CERTIFICATE
        {
            get
            {
                return string.Format(Resource.msgInvalidCertificate, Resource.msgContactAdmin);
            }
        }

        public static string INVALID_API_KEY
        {
            get
            {
                return string.Format(Resource.msgInvalidAPIKey, Resource.msgContactAdmin);
            }
        }
    }
}
