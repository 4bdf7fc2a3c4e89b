using System;
using System.IO;
using System.Linq;
using System.Text;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Helper.Windows
{
    /// <summary>
    /// The local account's password, kept encrypted per user in the program's data folder (the same
    /// file the credential provider reads), so a later password change knows the old one.
    /// </summary>
    public static class LocalPasswordManager
    {
        public static void CacheLocalPassword(string userName, string password, ICrypto credCrypt)
        {
            credCrypt.Protect(Encoding.Default.GetBytes(password), out byte[] encrypted);
            File.WriteAllText(GetPasswordFilePath(userName), Encoding.Default.GetString(encrypted));
            APISecurity.WipeArray(ref encrypted);
        }

        // Empty when nothing is cached.
        public static byte[] GetOldPasswordBytes(string userName)
        {
            string filePath = GetPasswordFilePath(userName);
            return Encoding.Default.GetBytes(File.Exists(filePath) ? File.ReadAllText(filePath) : "");
        }

        public static void CleanUpOldUserFiles(string userName)
        {
            string filePath = GetPasswordFilePath(userName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        static string GetPasswordFilePath(string userName)
        {
            userName = Path.GetInvalidFileNameChars().Aggregate(userName, (current, c) => current.Replace(c, '-'));
            string folder = Path.Combine(ZALNERO.CredentialProvider.CPCredentialConfig.GetBaseFilePath(), userName);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, userName + ".dat");
        }
    }
}
