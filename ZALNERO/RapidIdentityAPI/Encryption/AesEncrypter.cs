/*
 * Encrypts bytes with AES in CBC mode with PKCS7 padding. It authenticates the result with
 * HMAC-SHA256 over the IV followed by the ciphertext, using the two separate keys in a
 * CryptoKeyObject. Decryption checks that MAC first and decrypts only when it matches, so both
 * directions must use the same IV-then-ciphertext order.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.IO;
namespace ZALNERO.RapidIdentityAPI.Encryption
{
    internal class AesEncrypter
    {
        public static CryptoDataObject EncryptData(CryptoKeyObject cryptoKeyObject, string plainText)
        {
            // The string is decoded from base64 into raw bytes rather than read as text, so a
            // non-base64 string throws FormatException before any encryption.
            byte[] PlainBytes = Convert.FromBase64String(plainText);
            return AesEncrypter.EncryptData(cryptoKeyObject, PlainBytes);
        }

        public static CryptoDataObject EncryptData(CryptoKeyObject cryptoKeyObject, byte[] PlainBytes)
        {
            byte[] IV, CipherBytes, Mac;

            using (Aes AesAlgorith = Aes.Create())
            {
                AesAlgorith.Key = cryptoKeyObject.AesKey;
                // A fresh random IV is drawn on every call, so equal plaintexts give different
                // ciphertexts; the IV is returned with the result.
                AesAlgorith.GenerateIV();
                AesAlgorith.Mode = CipherMode.CBC;
                AesAlgorith.Padding = PaddingMode.PKCS7;

                ICryptoTransform cryptoTransformer = AesAlgorith.CreateEncryptor();

                // PKCS7 always pads up to the next 16-byte block, so 20 plain bytes become 32
                // cipher bytes, and exactly 16 also become 32.
                CipherBytes = cryptoTransformer.TransformFinalBlock(PlainBytes, 0, PlainBytes.Length);

                using (HMACSHA256 HmacAlgorithm = new HMACSHA256(cryptoKeyObject.HmacKey))
                {
                    // The MAC covers IV plus ciphertext, for example 16 + 32 = 48 bytes, and gives
                    // a 32-byte tag; the joined copy is zeroed after hashing.
                    byte[] CombinedBytes = Encrypter.Combine(AesAlgorith.IV, CipherBytes);
                    Mac = HmacAlgorithm.ComputeHash(CombinedBytes);
                    Encrypter.ClearArray(CombinedBytes);

                    return new CryptoDataObject(AesAlgorith.IV, CipherBytes, Mac);
                }
            }
        }


        public static byte[] DecryptData(CryptoKeyObject cryptoKeyObject, CryptoDataObject cryptoDataObject)
        {
            using (HMACSHA256 HmacAlgorithm = new HMACSHA256(cryptoKeyObject.HmacKey))
            {
                byte[] CombinedBytes = Encrypter.Combine(cryptoDataObject.IV, cryptoDataObject.CipherBytes);
                byte[] ComputedMACBytes = HmacAlgorithm.ComputeHash(CombinedBytes);
                Encrypter.ClearArray(CombinedBytes); // Clearing Byte Array for Security

                // CompareBytes returns false on a length mismatch and otherwise checks every byte
                // before answering; on a mismatch nothing is decrypted.
                if (!Encrypter.CompareBytes(cryptoDataObject.MAC, ComputedMACBytes))
                {
                    throw new CryptographicException("MAC verification failed!");
                }
            }

            using (Aes AesAlgorith = Aes.Create())
            {
                AesAlgorith.Key = cryptoKeyObject.AesKey;
                // The IV must be the one stored at encryption; AES rejects an IV that is not 16
                // bytes long.
                AesAlgorith.IV = cryptoDataObject.IV;
                AesAlgorith.Mode = CipherMode.CBC;
                AesAlgorith.Padding = PaddingMode.PKCS7;
                
                ICryptoTransform cryptoTransformer = AesAlgorith.CreateDecryptor();

                return cryptoTransformer.TransformFinalBlock(cryptoDataObject.CipherBytes, 0, cryptoDataObject.CipherBytes.Length);
            }
        }
    }
}
