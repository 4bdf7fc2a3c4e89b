using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Password
{
    public interface IPasswordAPI
    {
        bool VerifyUser(IUser user, string password, ISettings settings);

        // Starts a password change with the current password (expired password).
        bool Recover(IUser user, ISettings settings, string password);
    }
}
