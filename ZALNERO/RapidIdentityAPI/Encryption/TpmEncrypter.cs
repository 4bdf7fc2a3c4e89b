/*
 * Encrypts and decrypts small byte arrays, such as the AES and HMAC keys of a CryptoKeyObject,
 * with an RSA-2048 primary key that the TPM creates under the owner hierarchy, and checks whether
 * a usable TPM 2.0 is present. Each public encrypt or decrypt call opens its own TPM connection,
 * builds the primary through GetPrimaryKey, runs RSA-OAEP with SHA-256 through Encrypt or Decrypt,
 * and flushes the key handle after use, so no handle or connection is shared between calls.
 * GetGenericPrimaryKeyBytes builds a primary from caller inputs and returns its public modulus.
 * IsTpm2Present reads tpmtool output and reports failures through the log, not by throwing.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using ZALNERO.Interfaces;
using ZALNERO.Classes;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Tpm2Lib;
using System.Text;

namespace ZALNERO.RapidIdentityAPI.Encryption
{
    class TpmEncrypter
    {
        private static readonly IFactory factory = new Factory();
        /// <summary>
        /// Used only by IsTpm2Present, to record why the TPM check failed.
        /// </summary>
        private static readonly ILog log = factory.NewLogInstance();
        // TPM constants
        private const string TPM_PRESENT_CMD_BLOB = "-TPM Present: True";
        /// <summary>
        /// Each of these four strings must match a whole trimmed line of tpmtool output exactly,
        /// including the leading dash, or IsTpm2Present returns false.
        /// </summary>
        private const string TPM_VERSION_CMD_BLOB = "-TPM Version: 2.0";
        private const string TPM_INITIALIZED_CMD_BLOB = "-Is Initialized: True";
        private const string TPM_NOT_LOCKED_CMD_BLOB = "-Is Locked Out: False";
        private static readonly byte[] DEFAULT_RSA_EXPONENT = { 0x01, 0x00, 0x01 }; // 65537
        private const UInt16 AES_KEY_SIZE = 256; // bits
        private const UInt16 RSA_KEY_SIZE = 2048; // bits
        private const UInt32 RSA_EXPONENT = 65537; // 65537 is recommended

        /// <summary>
        /// Serves as the name algorithm of the key objects built from this template, not as the
        /// encryption hash.
        /// </summary>
        private static readonly TpmAlgId KEY_ALGO_ID = TpmAlgId.Sha256; // Configuration algorithm Id for key objects
        /// <summary>
        /// The empty SymDefObject and NullAsymScheme leave the key without a symmetric or fixed
        /// scheme, so each RsaEncrypt or RsaDecrypt call must supply its own scheme through
        /// cryptoScheme.
        /// </summary>
        private static readonly RsaParms primaryRsaParams = new RsaParms(new SymDefObject(), new NullAsymScheme(), RSA_KEY_SIZE, RSA_EXPONENT);
        /// <summary>
        /// OAEP with SHA-256 on a 2048-bit key accepts at most 256 − 2·32 − 2 = 190 bytes of
        /// plaintext per call, and every ciphertext is 256 bytes.
        /// </summary>
        private static readonly IAsymSchemeUnion cryptoScheme = new SchemeOaep(TpmAlgId.Sha256);

        /// <summary>
        /// Creates a transient RSA decryption primary under the owner hierarchy and returns its
        /// handle; callers must flush that handle with FlushContext.
        /// </summary>
        private static TpmHandle GetPrimaryKey(Tpm2 tpm, string userId)
        {
            TpmHandle rhPrimary = new TpmHandle(TpmRh.Owner);

            //object with user private data
            SensitiveCreate sensCreate;
            using (var sha256 = SHA256.Create())
            {
                // The SHA-256 hash of a fixed string is passed as the first argument of
                // SensitiveCreate, which sets the key's authorization value; no extra sensitive
                // data is supplied.
                byte[] authPolicy = sha256.ComputeHash(Encoding.UTF8.GetBytes("<TPM_AUTH_VALUE>"));
                sensCreate = new SensitiveCreate(authPolicy, new byte[] { });
            }

            // FixedTPM and FixedParent keep the key bound to this TPM and hierarchy, and
            // UserWithAuth lets the authorization value above authorize its use.
            ObjectAttr objAttr = ObjectAttr.Decrypt |
                                    ObjectAttr.FixedParent | ObjectAttr.FixedTPM |
                                    ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth;

            TpmPublic tpmPublic = new TpmPublic(KEY_ALGO_ID, objAttr,
                                    null, primaryRsaParams,
                                    new Tpm2bPublicKeyRsa());

            byte[] outsideInfo = null;
            using (var sha256 = SHA256.Create())
            {
                // The userId is hashed and passed as outsideInfo to CreatePrimary; a null userId
                // makes Encoding.UTF8.GetBytes throw before any TPM call.
                outsideInfo = sha256.ComputeHash(Encoding.UTF8.GetBytes(userId));
            }

            // Selects PCR 7 of the SHA-256 bank to be recorded in the creation data returned by
            // CreatePrimary.
            PcrSelection[] pcrSel = new[] { new PcrSelection(TpmAlgId.Sha256, new uint[] { 7 }) };
#pragma warning disable 219
            TpmPublic pubKeyRsa;
            CreationData creationData;
            byte[] creationHash;
            TkCreation creationTicket;
            TpmHandle primaryKey = tpm.CreatePrimary(rhPrimary, sensCreate, tpmPublic, outsideInfo, pcrSel,
                                                        out pubKeyRsa, out creationData, out creationHash,
                                                        out creationTicket);
#pragma warning restore 219

            return primaryKey;
        }

        /// <summary>
        /// Same template as GetPrimaryKey, but the sensitive data and outsideInfo come from the
        /// caller, and the generated public area is handed back through primaryPublicKey.
        /// </summary>
        private static TpmHandle GetGenericPrimaryKey(Tpm2 tpm, out TpmPublic primaryPublicKey, string entropy = "", string sensitiveData = "Root")
        {
            TpmHandle rhPrimary = new TpmHandle(TpmRh.Owner);

            //object with user private data
            SensitiveCreate sensCreate;
            using (var sha256 = SHA256.Create())
            {
                byte[] authPolicy = sha256.ComputeHash(Encoding.UTF8.GetBytes("<TPM_AUTH_VALUE>"));
                // A blank sensitiveData yields empty sensitive data; any other value is replaced
                // by its 32-byte SHA-256 hash.
                if (String.IsNullOrWhiteSpace(sensitiveData))
                {
                    sensCreate = new SensitiveCreate(authPolicy, new byte[] { });
                }
                else
                {
                    byte[] data = sha256.ComputeHash(Encoding.UTF8.GetBytes(sensitiveData));
                    sensCreate = new SensitiveCreate(authPolicy, data);
                }
            }

            ObjectAttr objAttr = ObjectAttr.Decrypt |
                                    ObjectAttr.FixedParent | ObjectAttr.FixedTPM |
                                    ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth;

            TpmPublic tpmPublic = new TpmPublic(KEY_ALGO_ID, objAttr,
                                    null, primaryRsaParams,
                                    new Tpm2bPublicKeyRsa());

            byte[] outsideInfo = null;
            // A blank entropy leaves outsideInfo null, so CreatePrimary receives no outside data.
            if (!String.IsNullOrWhiteSpace(entropy))
            {
                using (var sha256 = SHA256.Create())
                {
                    outsideInfo = sha256.ComputeHash(Encoding.UTF8.GetBytes(entropy)); // The data placed here will be part of the public key representation
                }
            }

            PcrSelection[] pcrSel = new[] { new PcrSelection(TpmAlgId.Sha256, new uint[] { 7 }) };
#pragma warning disable 219
            CreationData creationData;
            byte[] creationHash;
            TkCreation creationTicket;
            TpmHandle primaryKey = tpm.CreatePrimary(rhPrimary, sensCreate, tpmPublic, outsideInfo, pcrSel,
                                                        out primaryPublicKey, out creationData, out creationHash,
                                                        out creationTicket);
#pragma warning restore 219

            return primaryKey;
        }

        /// <summary>
        /// Encrypt and Decrypt both use cryptoScheme with a null label, so ciphertext from Encrypt
        /// decrypts only under the same key, scheme and empty label.
        /// </summary>
        private static byte[] Encrypt(Tpm2 tpm, TpmHandle userHandle, byte[] plainBytes)
        {
            return tpm.RsaEncrypt(userHandle, plainBytes, cryptoScheme, null);
        }

        private static byte[] Decrypt(Tpm2 tpm, TpmHandle userHandle, byte[] cipherBytes)
        {
            return tpm.RsaDecrypt(userHandle, cipherBytes, cryptoScheme, null);
        }

        /// <summary>
        /// Opens a connection, creates a generic primary and returns the RSA modulus from its
        /// public area, which is 256 bytes for the 2048-bit template.
        /// </summary>
        public static byte[] GetGenericPrimaryKeyBytes(string entropy = "", string sensitiveData = "")
        {
            using (var tpmDevice = new TbsDevice(true))
            {
                tpmDevice.Connect();
                using (var tpm = new Tpm2(tpmDevice))
                {
                    Tpm2Lib.TpmPublic primaryPublic;
                    // A blank sensitiveData is turned into "Root" here, so the empty-data branch
                    // of GetGenericPrimaryKey is never taken from this method.
                    var primaryKey = GetGenericPrimaryKey(tpm, out primaryPublic, entropy, String.IsNullOrWhiteSpace(sensitiveData) ? "Root" : sensitiveData);
                    // The modulus is read only when the returned parameters are RSA; any other
                    // case yields null.
                    if (primaryPublic?.parameters is RsaParms parms)
                    {
                        return ((Tpm2bPublicKeyRsa)(primaryPublic.unique)).buffer;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        public static byte[] EncryptCryptographicKey(string plainText, string userId)
        {
            // The string must be Base64; other text makes Convert.FromBase64String throw a
            // FormatException before the TPM is opened.
            var b = Convert.FromBase64String(plainText);
            return EncryptCryptographicKey(b, userId);
        }

        public static byte[] EncryptCryptographicKey(byte[] plainBytes, string userId)
        {
            using (var tpmDevice = new TbsDevice(true))
            {
                tpmDevice.Connect();
                using (var tpm = new Tpm2(tpmDevice))
                {
                    var userKey = GetPrimaryKey(tpm, userId);
                    var encryptedBytes = Encrypt(tpm, userKey, plainBytes);
                    // The transient primary is flushed only after encryption has succeeded.
                    tpm.FlushContext(userKey);
                    return encryptedBytes;
                }
            }
        }

        public static CryptoKeyObject EncryptCryptographicKeys(CryptoKeyObject cryptoKeyObject, string userId)
        {
            // Already-encrypted objects are returned as the same instance, so calling this twice
            // does not encrypt twice.
            if (cryptoKeyObject.IsKeyObjectEncrypted)
            {
                return cryptoKeyObject;
            }

            using (var tpmDevice = new TbsDevice(true))
            {
                tpmDevice.Connect();
                using (var tpm = new Tpm2(tpmDevice))
                {
                    var userKey = GetPrimaryKey(tpm, userId);
                    // AES and HMAC keys are encrypted as separate RSA blocks, so each must fit
                    // within the 190-byte OAEP limit.
                    var aes = Encrypt(tpm, userKey, cryptoKeyObject.AesKey);
                    var hmac = Encrypt(tpm, userKey, cryptoKeyObject.HmacKey);
                    tpm.FlushContext(userKey);
                    // The result is a new object flagged as encrypted; the input object is left
                    // unchanged.
                    return new CryptoKeyObject(aes, hmac, true);
                }
            }
        }

        public static byte[] DecryptCryptographicKey(string cipherText, string userId)
        {
            // Expects Base64 text of the ciphertext, such as the output of EncryptCryptographicKey
            // after Convert.ToBase64String.
            var b = Convert.FromBase64String(cipherText);
            return DecryptCryptographicKey(b, userId);
        }

        public static byte[] DecryptCryptographicKey(byte[] cipherBytes, string userId)
        {
            using (var tpmDevice = new TbsDevice(true))
            {
                tpmDevice.Connect();
                using (var tpm = new Tpm2(tpmDevice))
                {
                    var userKey = GetPrimaryKey(tpm, userId);
                    // RsaDecrypt fails if cipherBytes was not produced under the same key and OAEP
                    // scheme.
                    var decryptedBytes = Decrypt(tpm, userKey, cipherBytes);
                    tpm.FlushContext(userKey);
                    return decryptedBytes;
                }
            }
        }

        public static CryptoKeyObject DecryptCryptographicKeys(CryptoKeyObject cryptoKeyObject, string userId)
        {
            // Objects not flagged as encrypted are returned as they are, with no TPM access.
            if (!cryptoKeyObject.IsKeyObjectEncrypted)
            {
                return cryptoKeyObject;
            }
            using (var tpmDevice = new TbsDevice(true))
            {
                tpmDevice.Connect();
                using (var tpm = new Tpm2(tpmDevice))
                {
                    var userKey = GetPrimaryKey(tpm, userId);
                    var aes = Decrypt(tpm, userKey, cryptoKeyObject.AesKey);
                    var hmac = Decrypt(tpm, userKey, cryptoKeyObject.HmacKey);
                    tpm.FlushContext(userKey);
                    // Returns a new object flagged as not encrypted that holds the recovered
                    // plaintext keys.
                    return new CryptoKeyObject(aes, hmac, false);
                }
            }
        }

        /// <summary>
        /// Returns true only when tpmtool reports a present, initialized, non-locked TPM of version
        /// 2.0; any error yields false.
        /// </summary>
        public static bool IsTpm2Present()
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = "cmd.exe";
                start.Arguments = "/c tpmtool getdeviceinformation";
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                using (Process process = new Process() { StartInfo = start })
                {

                    process.Start();
                    // Standard output is read to the end before standard error, then the process
                    // is awaited after parsing.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(error))
                    {
                        // Any text on standard error is treated as failure; the exception is
                        // caught below, logged and turned into false.
                        throw new TssException(error);
                    }
                    bool TPM_Present = false, TPM_Version2_0 = false, TPM_Initialized = false, TPM_NotLockedOut = false;
                    using (StringReader reader = new StringReader(output))
                    {
                        String line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (String.IsNullOrWhiteSpace(line))
                            {
                                continue;
                            }
                            // Lines are trimmed so indentation in tpmtool output does not prevent
                            // the exact matches below.
                            line = line.Trim();
                            if (TPM_PRESENT_CMD_BLOB.Equals(line))
                            {
                                TPM_Present = true;
                            }
                            if (TPM_VERSION_CMD_BLOB.Equals(line))
                            {
                                TPM_Version2_0 = true;
                            }
                            if (TPM_INITIALIZED_CMD_BLOB.Equals(line))
                            {
                                TPM_Initialized = true;
                            }
                            if (TPM_NOT_LOCKED_CMD_BLOB.Equals(line))
                            {
                                TPM_NotLockedOut = true;
                            }
                        }
                    }
                    process.WaitForExit();
                    // All four flags must be set; for example, a TPM reported as "-TPM Version:
                    // 1.2" leaves TPM_Version2_0 false and the method returns false.
                    if (TPM_Present && TPM_Version2_0 && TPM_Initialized && TPM_NotLockedOut)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            } catch (Exception e)
            {
                log.Error("Error confirming TPM availability: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Formats a handle, the Base64 of its TPM representation and the Base64 of its name as one
        /// line ending in a newline.
        /// </summary>
        public static string GetTpmRepresentation(TpmHandle key)
        {
            var sb = new StringBuilder();
            sb.Append($"PK: {key}, " + $"TpmRepresentation: {Convert.ToBase64String(key.GetTpmRepresentation())}, " + $"Name:{Convert.ToBase64String(key.GetName())}\n");
            return sb.ToString();
        }
    }
}
