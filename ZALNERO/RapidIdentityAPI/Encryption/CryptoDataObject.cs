/*
 * Holds the three parts of an encrypted value (IV, ciphertext and MAC), taken either as raw arrays
 * or decoded from base64 strings, and can zero them when they are no longer needed.
 */
using System;

namespace ZALNERO.RapidIdentityAPI.Encryption
{
    public class CryptoDataObject
    {
        public byte[] IV { get; }
        public byte[] CipherBytes { get; }
        public byte[] MAC { get; }

        /// <param name="IV">Initialization Vector</param>
        /// <param name="CipherBytes">CipherText</param>
        /// <param name="MAC">Message Authentication Code</param>
        public CryptoDataObject(byte[] IV, byte[] CipherBytes, byte[] MAC)
        {
            // Arrays are stored by reference, so Dispose also zeroes the arrays the caller passed
            // in.
            this.IV = IV;
            this.CipherBytes = CipherBytes;
            this.MAC = MAC;
        }

        public CryptoDataObject(string IV, string CipherBytes, string MAC)
        {
            // Each string must be valid base64, or FormatException is thrown.
            this.IV = Convert.FromBase64String(IV);
            this.CipherBytes = Convert.FromBase64String(CipherBytes);
            this.MAC = Convert.FromBase64String(MAC);
        }

        public void Dispose()
        {
            Encrypter.ClearArray(IV);
            Encrypter.ClearArray(CipherBytes);
            Encrypter.ClearArray(MAC);
        }
    }
}
