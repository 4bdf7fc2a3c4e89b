using System.Resources;

namespace ZALNERO.Auth.Pictograph.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("ZALNERO.Auth.Pictograph.Properties.Resources", typeof(Resources).Assembly);

        public static string AuthenticationFailedMessage => ResourceManager.GetString("AuthenticationFailedMessage");
        public static string NotEnrolledMessage => ResourceManager.GetString("NotEnrolledMessage");
    }
}
