/*
 * Carries the AES key and the separate HMAC key that encryption and MAC use together. It is built
 * from raw arrays, base64 strings or a stored CryptographicKey record, plus a flag saying whether
 * the key bytes are themselves in encrypted form.
 */
using System;

using ZALNERO.RapidIdentityAPI.Database;

using System.Security;


namespace ZALNERO.RapidIdentityAPI.Encryption
{
    public class CryptoKeyObject
    {
        public byte[] AesKey { get; }
        public byte[] HmacKey { get; }
        /// <summary>
        /// The flag is only recorded here; nothing in this class acts on it.
        /// </summary>
        public bool IsKeyObjectEncrypted { get; }

        public CryptoKeyObject(byte[] AesKey, byte[] HmacKey, bool IsKeyObjectEncrypted = false)
        {
            // Keys are kept by reference, so Dispose zeroes the caller's key arrays as well.
            this.AesKey = AesKey;
            this.HmacKey = HmacKey;
            this.IsKeyObjectEncrypted = IsKeyObjectEncrypted;
        }

        public CryptoKeyObject(string AesKey, string HmacKey, bool IsKeyObjectEncrypted = false)
        {
            this.AesKey = Convert.FromBase64String(AesKey);
            this.HmacKey = Convert.FromBase64String(HmacKey);
            this.IsKeyObjectEncrypted = IsKeyObjectEncrypted;
        }

        public CryptoKeyObject(CryptographicKey cryptographicKey, bool IsKeyObjectEncrypted = false)
        {
            this.AesKey = Convert.FromBase64String(cryptographicKey.AesKey);
            this.HmacKey = Convert.FromBase64String(cryptographicKey.HmacKey);
            this.IsKeyObjectEncrypted = IsKeyObjectEncrypted;
        }

        // if you use this object it must be destroyed

        public void Dispose()
        {
            Encrypter.ClearArray(AesKey);
            Encrypter.ClearArray(HmacKey);
        }

    }
}
