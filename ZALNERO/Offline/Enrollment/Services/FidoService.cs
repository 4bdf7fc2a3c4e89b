using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FidoStandin;
using ZALNERO.Auth.Fido;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;

namespace ZALNERO.Offline.Enrollment.Services
{
    /// <summary>
    /// CTAP status codes a FIDO key answers with.
    /// </summary>
    public enum CtapStatus
    {
        CTAP1_ERR_SUCCESS = 0x00,
        /// <summary>
        /// This is an alias: both names are 0.
        /// </summary>
        Success = CTAP1_ERR_SUCCESS,
        CTAP2_ERR_CREDENTIAL_EXCLUDED = 0x19,
        CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D,
        CTAP2_ERR_NO_CREDENTIALS = 0x2E,
        CTAP2_ERR_ACTION_TIMEOUT = 0x2F,
        CTAP2_ERR_PIN_INVALID = 0x31,
        CTAP1_ERR_OTHER = 0x7F
    }

    public class FidoDeviceInfo
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// Enrolls a FIDO key for offline sign-in and checks its assertions, talking to the keys plugged in.
    /// </summary>
    public class FidoService : IFidoService
    {
        public class FidoUserDetail
        {
            public string UserID { get; set; }
            public string SamAccountName { get; set; }
            public string UserDisplayName { get; set; }
        }

        public class FidoEnrollPayload
        {
            public byte[] ChallengeBytes { get; set; }
            public string rpId { get; set; }
            public FidoUserDetail user { get; set; }
            public string FidoDevicePin { get; set; }
            public string FidoApplicationUserName { get; set; }
            public string FidoDeviceName { get; set; }
        }

        public class FidoVerificationStatus
        {
            public bool IsVerificationSuccessful { get; set; }
            public CtapStatus CtapStatus { get; set; }
            /// <summary>-1 when no key is plugged in.</summary>
            public int OperationStatus { get; set; }
            /// <summary>Base64 of the new credential id.</summary>
            public string FidoCredentialId { get; set; }
            public string FidoPublicKey { get; set; }

            public FidoVerificationStatus(bool isVerificationSuccessful, CtapStatus ctapStatus, int operationStatus)
            {
                IsVerificationSuccessful = isVerificationSuccessful;
                CtapStatus = ctapStatus;
                OperationStatus = operationStatus;
            }
        }

        public List<FidoDeviceInfo> GetFIDODeviceList()
        {
            // There is one entry per path that FidoDevice.Enumerate reports, and the list is empty
            // when no key is plugged in.
            return FidoDevice.Enumerate().Select(path => new FidoDeviceInfo { Path = path }).ToList();
        }

        /// <summary>
        /// Makes a credential on the first key, with the user's enrolled credentials as the exclude list,
        /// and verifies its self attestation over the challenge.
        /// </summary>
        public async Task<FidoVerificationStatus> ReadDeviceToVerifyCredentials(List<FidoDeviceInfo> fidoDeviceInfos, FidoEnrollPayload fidoEnrollPayload, CancellationToken cancellationToken)
        {
            // A key already holding one of these ids answers with CTAP2_ERR_CREDENTIAL_EXCLUDED
            // instead of making a second credential for the user.
            List<byte[]> enrolled = await EnrolledCredentialIds(fidoEnrollPayload.user.UserID);
            // The key signs the SHA-256 of the challenge, not the challenge itself, and Verify
            // checks against the same hash.
            byte[] clientDataHash = Hash(fidoEnrollPayload.ChallengeBytes);
            // fidoDeviceInfos must hold at least one entry, and only the first key is used.
            FidoDevice device = FidoDevice.Open(fidoDeviceInfos[0].Path);
            byte[] credentialId = null, authData = null, signature = null;
            string publicKey = null;
            // MakeCredential blocks, so it runs on the thread pool. Its out values land in the
            // locals above.
            int status = await Task.Run(() => device.MakeCredential(fidoEnrollPayload.rpId, clientDataHash, fidoEnrollPayload.FidoDevicePin, enrolled,
                cancellationToken, out credentialId, out publicKey, out authData, out signature));
            if (status != FidoDevice.CTAP2_OK)
            {
                // The raw CTAP status doubles as the operation status.
                return new FidoVerificationStatus(false, (CtapStatus)status, status);
            }
            if (!Verify(publicKey, fidoEnrollPayload.rpId, authData, clientDataHash, signature))
            {
                // A signature that fails verification is reported as CTAP1_ERR_OTHER with
                // operation status 0.
                return new FidoVerificationStatus(false, CtapStatus.CTAP1_ERR_OTHER, 0);
            }
            return new FidoVerificationStatus(true, CtapStatus.Success, 0) { FidoCredentialId = Convert.ToBase64String(credentialId), FidoPublicKey = publicKey };
        }

        public FidoInit.ResponseData FidoAssert(string devicePath, string rpId, byte[] publicKey, byte[] credId, byte[] challengeBytes)
        {
            byte[] clientDataHash = Hash(challengeBytes);
            // The assertion cannot be cancelled.
            int status = FidoDevice.Open(devicePath).GetAssertion(rpId, clientDataHash, credId, CancellationToken.None, out byte[] authData, out byte[] signature);
            return new FidoInit.ResponseData
            {
                status = status,
                verified = status == FidoDevice.CTAP2_OK && Verify(Encoding.UTF8.GetString(publicKey), rpId, authData, clientDataHash, signature)
            };
        }

        private static byte[] Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        // The signature covers authData||clientDataHash, and authData starts with the hash of the relying party id.
        private static bool Verify(string publicKey, string rpId, byte[] authData, byte[] clientDataHash, byte[] signature)
        {
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(publicKey);
            // The first 32 bytes of authData must equal SHA-256 of rpId, so a credential made for
            // another relying party fails before the signature is checked.
            return authData.Take(32).SequenceEqual(Hash(Encoding.UTF8.GetBytes(rpId))) &&
                key.VerifyData(authData.Concat(clientDataHash).ToArray(), CryptoConfig.MapNameToOID("SHA256"), signature);
        }

        private static async Task<List<byte[]>> EnrolledCredentialIds(string userId)
        {
            List<byte[]> ids = new List<byte[]>();
            // With no stored key, nothing is enrolled and the exclude list is empty.
            CryptographicKey key = await Database.FindCryptographicKeyForAsync(userId);
            if (key == null)
            {
                return ids;
            }
            // The user's stored key is decrypted first. Each credential id is then decrypted with
            // it, using its own IV and MAC.
            CryptoKeyObject keys = Encrypter.DecryptCryptographicKey(new CryptoKeyObject(key, true), userId);
            foreach (WebAuthnKey webAuthnKey in await Database.GetFidoDeviceListForAsync(userId))
            {
                ids.Add(Encrypter.DecryptData(keys, new CryptoDataObject(webAuthnKey.CredentialIdIV, webAuthnKey.CredentialId, webAuthnKey.CredentialIdMAC)));
            }
            return ids;
        }
    }
}
