using System.Resources;

namespace ZALNERO.Auth.Duo.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("ZALNERO.Auth.Duo.Properties.Resources", typeof(Resources).Assembly);

        public static string AuthenticationFailedMessage => ResourceManager.GetString("AuthenticationFailedMessage");
        public static string InvalidDuoAuth => ResourceManager.GetString("InvalidDuoAuth");
    }
}
