/*
 * Encrypts and decrypts byte arrays with Windows DPAPI under machine scope, so data protected here
 * can be unprotected by any user on the same computer; UnProtect reverses Protect.
 */
using System.Security.Cryptography;
using ZALNERO.Interfaces;


namespace ZALNERO.Crypto.WPF
{
    public class DPAPI : ICrypto
    {
        public string CryptoInfo => "ZALNERO.Crypto.WPF.dll;ZALNERO.Crypto.WPF.DPAPI";

        public void Protect(byte[] Unprotected, out byte[] Protected)
        {
            // No extra entropy is passed, so UnProtect must also pass null to succeed.
            Protected = ProtectedData.Protect(Unprotected, null, DataProtectionScope.LocalMachine);
        }

        public void UnProtect(byte[] Protected, out byte[] Unprotected)
        {
            // Throws CryptographicException when the data was protected on another machine or has
            // been altered.
            Unprotected = ProtectedData.Unprotect(Protected, null, DataProtectionScope.LocalMachine);
        }
    }
}
