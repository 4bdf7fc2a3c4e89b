using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Configuration
{
    /// <summary>
    /// Interface for Admin Configuration API
    /// </summary>
    public interface IAdminConfigurationAPI
    {
        /// <summary>
        /// Verifies whether a given user is a configuration admin given the admin password
        /// </summary>
        /// <param name="user">User you want to verify</param>
        bool VerifyAdmin(IUser user,ISettings settings, string password);
    }

}
