using System;
using System.Linq;
using System.Text;

using System.Security;
using System.Security.Cryptography;
using System.IO;



namespace ZALNERO.RapidIdentityAPI.Encryption
{
    /// <summary>
    /// AES is a Symmetric Key encryption algorithm, used to encrypt infinite and large amount of data - usually used for data transfer
    /// The AES Key and Mac Key are encrypted per user with the TPM module
    /// </summary>
    public class Encrypter
    {
        /// <summary>
        /// 32 bytes gives AES-256 and a 256-bit HMAC key.
        /// </summary>
        const int DEFAULT_KEY_SIZE_IN_BYTES = 32;
        const int AES_KEY_SIZE_IN_BYTES = 32;
        const int HMAC_KEY_SIZE_IN_BYTES = 32;

        /// <summary>
        /// Gets new key based on the provided key type - CryptographicKeyType
        /// </summary>
        /// <param name="KeyType">CryptographicKeyType AES/HMAC</param>
        /// <returns>key of byte array</returns>
        public static byte[] GetNewKey(CryptographicKeyType KeyType)
        {
            int KeySize = 0;
            switch (KeyType)
            {
                case CryptographicKeyType.AES:
                    KeySize = AES_KEY_SIZE_IN_BYTES; 
                    break;
                case CryptographicKeyType.HMAC:
                    KeySize = HMAC_KEY_SIZE_IN_BYTES; 
                    break;
                default:
                    KeySize = DEFAULT_KEY_SIZE_IN_BYTES; 
                    break;
            }
            byte[] Arr = new byte[KeySize];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(Arr);
            }

            return Arr;
        }

        public static byte[] GetNewKey(int KeySize)
        {
            byte[] Arr = new byte[KeySize];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(Arr);
            }

            return Arr;
        }

        #region Base32 Methods

        /// <summary>
        /// Uses the standard RFC 4648 Base32 alphabet.
        /// </summary>
        public static byte[] FromBase32String(string str)
        {
            return Wiry.Base32.Base32Encoding.Standard.ToBytes(str);
        }

        public static string ToBase32String(byte[] arr)
        {
            return Wiry.Base32.Base32Encoding.Standard.GetString(arr);
        }

        #endregion

        public static bool IsTpmPresent()
        {
            return TpmEncrypter.IsTpm2Present();
        }

        public static byte[] GetSha256Hash(string seed)
        {
            return GetSha256Hash(UTF8Encoding.UTF8.GetBytes(seed));
        }

        public static byte[] GetSha256Hash(byte[] seed)
        {
            using (SHA256 SHA256Hash = SHA256.Create())
            {
                return SHA256Hash.ComputeHash(seed);
            }
        }

        public static byte[] GetHmacSha256Hash(byte[] hmacKey, byte[] seed)
        {
            using (HMACSHA256 hmacEncrypter = new HMACSHA256(hmacKey))
            {
                return hmacEncrypter.ComputeHash(seed);
            }
        }

        #region Byte Utilities

        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] CombinedBytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, CombinedBytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, CombinedBytes, first.Length, second.Length);
            return CombinedBytes;
        }

        /// <summary>
        /// Compares 2 Byte Arrays to verify a match
        /// </summary>
        /// <param name="a">byte array</param>
        /// <param name="b">byte array</param>
        /// <returns>boolean stating if the arrays match</returns>
        public static bool CompareBytes(byte[] a, byte[] b)
        {
            // Different lengths return early; equal-length arrays are always scanned in full.
            if (a.Length != b.Length)
            {
                return false;
            }

            int result = 0;

            for (int i = 0; i < a.Length; i++)
            {
                // Differences are OR-accumulated so the loop never exits early.
                result |= a[i] ^ b[i];
            }

            return result == 0;
        }

        public static void ClearArray(byte[] data)
        {
            if (data != null)
            {
                Array.Clear(data, 0, data.Length);
            }
        }

        #endregion

        // This is called from cred client api
        public static CryptoKeyObject GenerateNewCryptographicKeys()
        {
            // Generate New Symmetric and Mac Keys
            byte[] AesKey = GetNewKey(CryptographicKeyType.AES);
            // AES and HMAC keys are generated independently, so knowing one reveals nothing of the
            // other.
            byte[] HmacKey = GetNewKey(CryptographicKeyType.HMAC);

            return new CryptoKeyObject(AesKey, HmacKey);
        }

        public static byte[] GetGenericPrimaryKey(string entropy = "", string sensitiveData = "")
        {
            return TpmEncrypter.GetGenericPrimaryKeyBytes(entropy, sensitiveData);
        }

        public static CryptoDataObject EncryptData(CryptoKeyObject cryptoKeyObject, byte[] data)
        {
            return AesEncrypter.EncryptData(cryptoKeyObject, data);
        }


        public static byte[] DecryptData(CryptoKeyObject cryptoKeyObject, CryptoDataObject cryptoDataObject)
        {
            return AesEncrypter.DecryptData(cryptoKeyObject, cryptoDataObject);
        }

        public static CryptoKeyObject EncryptCryptographicKey(CryptoKeyObject CryptoKeyObject, string UserId)
        {
            return TpmEncrypter.EncryptCryptographicKeys(CryptoKeyObject, UserId);
        }


        public static CryptoKeyObject DecryptCryptographicKey(CryptoKeyObject CryptoKeyObject, string UserId)
        {
            return TpmEncrypter.DecryptCryptographicKeys(CryptoKeyObject, UserId);
        }
               
        /// <summary>
        /// Encrypts with KeyType of AES and Verifies Integrity of data with MAC
        /// Encrypts Symmetric and Mac Keys for the user with the TPM module
        /// Clears the plain keys afterwards
        /// </summary>
        /// <param name="Key">The base64 data to be encrypted</param>
        /// <returns>CryptoDataObject containing IV, CipherText and MAC</returns>
        private static CryptoDataObject EncryptData(CryptoKeyObject cryptoKeyObject, string UserId, string Key, out CryptoKeyObject encryptedCryptoKeyObject)
        {
            // Encrypt Data
            CryptoDataObject cryptoDataObject = AesEncrypter.EncryptData(cryptoKeyObject, Key);

            // Encrypt Keys
            encryptedCryptoKeyObject = TpmEncrypter.EncryptCryptographicKeys(cryptoKeyObject, UserId);

            // clear out the memory, this is a sensitive operation
            cryptoKeyObject.Dispose();

            // The plain keys are zeroed above, so only encryptedCryptoKeyObject is usable by the
            // caller afterwards.
            return cryptoDataObject;
        }

        // This methods is to be used from LocalAccountControl class.
        private static CryptoDataObject EncryptData(CryptoKeyObject cryptoKeyObject, string UserId, string Key)
        {
            // Decrypt Keys
            CryptoKeyObject decryptedKey = TpmEncrypter.DecryptCryptographicKeys(cryptoKeyObject, UserId);

            // Encrypt Data
            CryptoDataObject returnObject = AesEncrypter.EncryptData(decryptedKey, Convert.FromBase64String(Key));

            // clear out the memory, this is a sensitive operation
            decryptedKey.Dispose();

            // The decrypted keys are zeroed before returning; the key object passed in stays
            // TPM-encrypted.
            return returnObject;
        }
        // This methods is to be used from LocalAccountControl class.
        private static byte[] DecryptData(string UserId, CryptoKeyObject cryptoKeyObject, CryptoDataObject cryptoDataObject)
        {
            // Decrypt Keys
            CryptoKeyObject decryptedKeyObject = TpmEncrypter.DecryptCryptographicKeys(cryptoKeyObject, UserId);

            // Decrypt Data
            byte[] returnArray = AesEncrypter.DecryptData(decryptedKeyObject, cryptoDataObject);

            // Disposal is skipped if decryption throws on a bad MAC, leaving the decrypted keys in
            // memory.
            decryptedKeyObject.Dispose();
            // return decrypted array
            return returnArray;
        }


    }
}
