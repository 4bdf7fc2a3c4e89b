// Stand-in for the TPM 2.0 library and its device: not the real chip. A primary key is an RSA key
// kept per template and sensitive data in a folder (TPM_STANDIN_DIR, else ~/.tpm-standin), so the
// same template gives the same key again, as a TPM's owner hierarchy does. Keys are wrapped with RSA-OAEP
// (SHA-1, which every runtime here offers, whatever hash the scheme names). Only what the code calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Tpm2Lib
{
    public class TssException : Exception
    {
        public TssException(string message) : base(message) { }
    }

    public enum TpmAlgId : ushort { Sha256 = 0x000B }

    public enum TpmRh : uint { Owner = 0x40000001 }

    [Flags]
    public enum ObjectAttr : uint
    {
        FixedTPM = 0x2, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40, Decrypt = 0x20000
    }

    public interface IAsymSchemeUnion { }

    public class NullAsymScheme : IAsymSchemeUnion { }

    public class SchemeOaep : IAsymSchemeUnion
    {
        public TpmAlgId hashAlg;
        public SchemeOaep(TpmAlgId hashAlg) { this.hashAlg = hashAlg; }
    }

    public class SymDefObject { }

    public class RsaParms
    {
        public ushort keyBits;
        public uint exponent;
        /// <summary>
        /// symmetric and scheme are dropped here, unlike Tpm2Lib, which keeps them.
        /// </summary>
        public RsaParms(SymDefObject symmetric, IAsymSchemeUnion scheme, ushort keyBits, uint exponent)
        {
            this.keyBits = keyBits;
            this.exponent = exponent;
        }
    }

    public class Tpm2bPublicKeyRsa
    {
        public byte[] buffer;
        public Tpm2bPublicKeyRsa() { buffer = new byte[0]; }
        public Tpm2bPublicKeyRsa(byte[] buffer) { this.buffer = buffer; }
    }

    public class TpmPublic
    {
        public TpmAlgId nameAlg;
        public ObjectAttr objectAttributes;
        public byte[] authPolicy;
        public object parameters;
        public object unique;
        public TpmPublic(TpmAlgId nameAlg, ObjectAttr attrs, byte[] authPolicy, object parameters, object unique)
        {
            this.nameAlg = nameAlg;
            objectAttributes = attrs;
            this.authPolicy = authPolicy ?? new byte[0];
            this.parameters = parameters;
            this.unique = unique;
        }
    }

    public class SensitiveCreate
    {
        public byte[] userAuth;
        public byte[] data;
        public SensitiveCreate(byte[] userAuth, byte[] data) { this.userAuth = userAuth; this.data = data; }
    }

    public class PcrSelection
    {
        /// <summary>
        /// Both arguments are ignored in this stub; Tpm2Lib keeps the hash and PCR list.
        /// </summary>
        public PcrSelection(TpmAlgId hash, uint[] pcrs) { }
    }

    public class CreationData { }

    public class TkCreation { }

    public class TpmHandle
    {
        internal readonly uint handle;
        internal readonly byte[] name;
        public TpmHandle(TpmRh rh) { handle = (uint)rh; name = BitConverter.GetBytes(handle); }
        internal TpmHandle(uint handle, byte[] name) { this.handle = handle; this.name = name; }
        public byte[] GetTpmRepresentation() { return BitConverter.GetBytes(handle); }
        public byte[] GetName() { return name; }
        public override string ToString() { return "0x" + handle.ToString("X8"); }
    }

    /// <summary>
    /// The device: a folder holding the keys made under the owner hierarchy.
    /// </summary>
    public class TbsDevice : IDisposable
    {
        internal string Folder;
        /// <summary>
        /// hasRM is ignored and nothing is opened; Tpm2Lib's Connect opens Windows TPM Base
        /// Services.
        /// </summary>
        public TbsDevice(bool hasRM) { }

        public void Connect()
        {
            Folder = Environment.GetEnvironmentVariable("TPM_STANDIN_DIR");
            if (string.IsNullOrEmpty(Folder))
            {
                Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tpm-standin");
            }
            Directory.CreateDirectory(Folder);
        }

        public void Dispose() { }
    }

    public class Tpm2 : IDisposable
    {
        private readonly TbsDevice _device;
        private readonly Dictionary<uint, RSACryptoServiceProvider> _loaded = new Dictionary<uint, RSACryptoServiceProvider>();
        private uint _next = 0x80000000;

        public Tpm2(TbsDevice device) { _device = device; }

        public TpmHandle CreatePrimary(TpmHandle primaryHandle, SensitiveCreate inSensitive, TpmPublic inPublic, byte[] outsideInfo,
            PcrSelection[] creationPCR, out TpmPublic outPublic, out CreationData creationData, out byte[] creationHash, out TkCreation creationTicket)
        {
            byte[] id;
            using (SHA256 sha = SHA256.Create())
            {
                RsaParms parms = inPublic.parameters as RsaParms;
                string template = primaryHandle.handle + "|" + (int)inPublic.nameAlg + "|" + (uint)inPublic.objectAttributes + "|" +
                    (parms == null ? 0 : parms.keyBits) + "|" + (parms == null ? 0 : parms.exponent) + "|" +
                    Convert.ToBase64String(inSensitive.userAuth ?? new byte[0]) + "|" + Convert.ToBase64String(inSensitive.data ?? new byte[0]);
                id = sha.ComputeHash(Encoding.UTF8.GetBytes(template));
            }
            string file = Path.Combine(_device.Folder, BitConverter.ToString(id).Replace("-", "") + ".key");
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            if (File.Exists(file))
            {
                rsa.FromXmlString(File.ReadAllText(file));
            }
            else
            {
                rsa = new RSACryptoServiceProvider(((RsaParms)inPublic.parameters).keyBits);
                File.WriteAllText(file, rsa.ToXmlString(true));
            }
            uint handle = _next++;
            _loaded[handle] = rsa;
            RSAParameters pub = rsa.ExportParameters(false);
            outPublic = new TpmPublic(inPublic.nameAlg, inPublic.objectAttributes, inPublic.authPolicy, inPublic.parameters, new Tpm2bPublicKeyRsa(pub.Modulus));
            // Creation data, hash and ticket come back empty, whereas a TPM returns real ones
            // describing the creation.
            creationData = new CreationData();
            creationHash = new byte[0];
            creationTicket = new TkCreation();
            // The name is a SHA-256 of the template, not a TPM name (nameAlg plus the public
            // area's digest).
            return new TpmHandle(handle, id);
        }

        public byte[] RsaEncrypt(TpmHandle keyHandle, byte[] message, IAsymSchemeUnion inScheme, byte[] label)
        {
            // inScheme and label are ignored in this stub; a TPM uses the label in the OAEP
            // padding.
            return Key(keyHandle).Encrypt(message, true);
        }

        public byte[] RsaDecrypt(TpmHandle keyHandle, byte[] cipherText, IAsymSchemeUnion inScheme, byte[] label)
        {
            return Key(keyHandle).Decrypt(cipherText, true);
        }

        public void FlushContext(TpmHandle flushHandle)
        {
            // Flushing a handle that is not loaded does nothing here, whereas a TPM returns an
            // error.
            _loaded.Remove(flushHandle.handle);
        }

        private RSACryptoServiceProvider Key(TpmHandle handle)
        {
            RSACryptoServiceProvider rsa;
            if (!_loaded.TryGetValue(handle.handle, out rsa))
            {
                throw new TssException("handle not loaded: " + handle);
            }
            return rsa;
        }

        public void Dispose() { _loaded.Clear(); }
    }
}
