using System.Resources;

namespace ZALNERO.Auth.Password.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("ZALNERO.Auth.Password.Properties.Resources", typeof(Resources).Assembly);

        public static string AuthenticationFailedMessage => ResourceManager.GetString("AuthenticationFailedMessage");
    }
}
