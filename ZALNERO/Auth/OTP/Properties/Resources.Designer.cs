using System.Resources;

namespace ZALNERO.Auth.OTP.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("ZALNERO.Auth.OTP.Properties.Resources", typeof(Resources).Assembly);

        public static string AuthenticationFailedMessage => ResourceManager.GetString("AuthenticationFailedMessage");
    }
}
