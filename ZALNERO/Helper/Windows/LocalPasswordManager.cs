using ZALNERO.CredentialProvider;
using ZALNERO.Interfaces;

namespace ZALNERO.Helper.Windows
{
    /// <summary>
    /// The local account's password, kept encrypted per user in the program's data folder, so a
    /// later password change knows the old one: the configuration tile's own store.
    /// </summary>
    public static class LocalPasswordManager
    {
        public static void CacheLocalPassword(string userName, string password, ICrypto credCrypt)
        {
            CPCredentialConfig.CacheLocalPassword(userName, password, credCrypt);
        }

        // Empty when nothing is cached.
        public static byte[] GetOldPasswordBytes(string userName)
        {
            return CPCredentialConfig.GetOldPasswordBytes(userName);
        }

        public static void CleanUpOldUserFiles(string userName)
        {
            CPCredentialConfig.CleanUpOldUserFiles(userName);
        }
    }
}
