// Stand-in for a FIDO2 security key plugged into the host: not a real key. Its state is a folder
// (FIDO_STANDIN_DIR, else ~/.fido-standin) holding its PIN (FIDO_STANDIN_PIN when first made, else
// 1234) and the credentials it made: for each, a credential id and an RSA key pair of its own.
// FIDO_STANDIN_DEVICES=0 unplugs it; FIDO_STANDIN_TOUCH_MS is how long the user takes to touch it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FidoStandin
{
    public class FidoDevice
    {
        public const int CTAP2_OK = 0x00, CTAP2_ERR_CREDENTIAL_EXCLUDED = 0x19, CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D,
            CTAP2_ERR_NO_CREDENTIALS = 0x2E, CTAP2_ERR_PIN_INVALID = 0x31;

        private readonly string _folder;

        private FidoDevice(string folder) { _folder = folder; }

        private static string Folder()
        {
            string folder = Environment.GetEnvironmentVariable("FIDO_STANDIN_DIR");
            return string.IsNullOrEmpty(folder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fido-standin") : folder;
        }

        /// <summary>The paths of the keys plugged in.</summary>
        public static List<string> Enumerate()
        {
            return Environment.GetEnvironmentVariable("FIDO_STANDIN_DEVICES") == "0" ? new List<string>() : new List<string> { "standin:" + Folder() };
        }

        public static FidoDevice Open(string path)
        {
            string folder = path.Substring("standin:".Length);
            Directory.CreateDirectory(folder);
            string pinFile = Path.Combine(folder, "pin");
            if (!File.Exists(pinFile))
            {
                File.WriteAllText(pinFile, Environment.GetEnvironmentVariable("FIDO_STANDIN_PIN") ?? "1234");
            }
            return new FidoDevice(folder);
        }

        private string CredentialFile(string rpId, byte[] credentialId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Path.Combine(_folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(rpId + "|" + Convert.ToBase64String(credentialId)))).Replace("-", "") + ".cred");
            }
        }

        private int WaitForTouch(CancellationToken cancel)
        {
            int.TryParse(Environment.GetEnvironmentVariable("FIDO_STANDIN_TOUCH_MS"), out int touchMs);
            return cancel.WaitHandle.WaitOne(touchMs) ? CTAP2_ERR_KEEPALIVE_CANCEL : CTAP2_OK;
        }

        /// <summary>
        /// authenticatorMakeCredential: checks the PIN, refuses when it made a credential of the exclude
        /// list for this relying party, waits for the touch, makes a key pair and signs authData||clientDataHash.
        /// </summary>
        public int MakeCredential(string rpId, byte[] clientDataHash, string pin, IEnumerable<byte[]> excludeList, CancellationToken cancel,
            out byte[] credentialId, out string publicKey, out byte[] authData, out byte[] signature)
        {
            credentialId = authData = signature = null;
            publicKey = null;
            if (pin != File.ReadAllText(Path.Combine(_folder, "pin")))
            {
                return CTAP2_ERR_PIN_INVALID;
            }
            if (excludeList.Any(id => File.Exists(CredentialFile(rpId, id))))
            {
                return CTAP2_ERR_CREDENTIAL_EXCLUDED;
            }
            int touched = WaitForTouch(cancel);
            if (touched != CTAP2_OK)
            {
                return touched;
            }
            credentialId = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(credentialId);
            }
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
            File.WriteAllText(CredentialFile(rpId, credentialId), key.ToXmlString(true));
            publicKey = key.ToXmlString(false);
            authData = AuthData(rpId);
            signature = key.SignData(authData.Concat(clientDataHash).ToArray(), CryptoConfig.MapNameToOID("SHA256"));
            return CTAP2_OK;
        }

        /// <summary>authenticatorGetAssertion with one allowed credential.</summary>
        public int GetAssertion(string rpId, byte[] clientDataHash, byte[] credentialId, CancellationToken cancel, out byte[] authData, out byte[] signature)
        {
            authData = signature = null;
            string file = CredentialFile(rpId, credentialId);
            if (!File.Exists(file))
            {
                return CTAP2_ERR_NO_CREDENTIALS;
            }
            int touched = WaitForTouch(cancel);
            if (touched != CTAP2_OK)
            {
                return touched;
            }
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(File.ReadAllText(file));
            authData = AuthData(rpId);
            signature = key.SignData(authData.Concat(clientDataHash).ToArray(), CryptoConfig.MapNameToOID("SHA256"));
            return CTAP2_OK;
        }

        // rpIdHash and the flags byte (user present, user verified); no counter is kept.
        private static byte[] AuthData(string rpId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(rpId)).Concat(new byte[] { 0x05, 0, 0, 0, 0 }).ToArray();
            }
        }
    }
}
