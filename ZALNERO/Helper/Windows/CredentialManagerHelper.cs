using System;
using System.IO;
using System.Linq;
using CredentialManagement;

namespace ZALNERO.Helper.Windows
{
    /// <summary>
    /// Keeps the user's cached password in the Windows Credential Manager as the generic credential
    /// "&lt;user&gt; cred", the entry the protocol handler (038) loads.
    /// </summary>
    public static class CredentialManagerHelper
    {
        public static void SetCred(string password)
        {
            string username = Path.GetInvalidFileNameChars().Aggregate(Environment.UserName, (current, c) => current.Replace(c, '-'));
            using (var cred = new Credential())
            {
                cred.Target = username + " cred";
                cred.Username = username;
                cred.Password = password;
                cred.Type = CredentialType.Generic;
                cred.PersistanceType = PersistanceType.LocalComputer;
                cred.Save();
            }
        }
    }
}
