// Stand-in for the CredentialManagement package (the Windows Credential Manager), with the members
// the code calls: each generic credential is a file named after its target under the user's profile
// (~/.local/share/CredentialManager), protected with DPAPI for the current user as Mono provides it.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CredentialManagement
{
    public enum CredentialType { Generic = 1 }

    public enum PersistanceType { LocalComputer = 2 }

    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManager", Uri.EscapeDataString(Target));

        public bool Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            byte[] data = Encoding.UTF8.GetBytes(Username + "\n" + Password);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            return true;
        }

        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            string[] fields = Encoding.UTF8.GetString(data).Split(new[] { '\n' }, 2);
            Username = fields[0];
            Password = fields[1];
            return true;
        }

        public void Dispose()
        {
        }
    }
}
