/*
 * Checks core services without the identity server: a settings export and import round trip, the
 * factory's class resolution and fallbacks, workstation policies from settings, key wrapping and
 * tamper detection in Encrypter, DPAPI protection, and the local database of users and policies.
 * Each test builds its own objects. The encryption test points the TPM folder environment variable
 * at a new temp folder, and the database test keys its rows by a new GUID, so runs do not meet
 * each other's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZALNERO.Classes;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;

namespace ZALNERO.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SettingsExportImportRoundTrip()
        {
            ISettings settings = new Settings();
            settings.SetSettingAsString("A/B", "name", "value");
            settings.SetSettingAsInt32("A", "count", 3);
            MemoryStream mem = new MemoryStream();
            settings.ExportSettings(string.Empty, mem);
            // Rewound so the import reads from the start and not from the end of what was written.
            mem.Position = 0;
            ISettings copy = new Settings();
            copy.ImportSettings(mem);
            Assert.Equal("value", copy.GetSettingAsString("A/B", "name"));
            // Lookups ignore case: the value written under A/count is read as a/COUNT.
            Assert.Equal(3, copy.GetSettingAsInt32("a", "COUNT"));
            // A missing section or key reads as an empty string, not null.
            Assert.Equal(string.Empty, copy.GetSettingAsString("A/C", "name"));
        }

        [Fact]
        public void FactoryResolvesConfiguredClasses()
        {
            IFactory factory = new Factory();
            Assert.IsType<ZALNERO.Client.API>(factory.NewClientInstance());
            Assert.IsType<ZALNERO.Client.CredAPI>(factory.NewCredClientInstance());
            Assert.IsType<ZALNERO.Communications.Rest>(factory.NewServerInstance());
            Assert.IsType<ZALNERO.Crypto.WPF.DPAPI>(factory.NewDefaultCrypto());
            Assert.IsType<ZALNERO.Accounts.Windows.LocalAccount>((factory as IFactory2).NewLocalAccountHelper());
            // The class name is "dll;type"; with "CP" the factory makes the type of that name in
            // the CP namespace, here ZALNERO.Auth.CP.UserAuthPromptViewModel.
            Assert.IsType<ZALNERO.Auth.CP.UserAuthPromptViewModel>(factory.InstantiateAPI("ZALNERO.Auth.dll;ZALNERO.Auth.UserAuthPromptViewModel", "CP"));
            // Settings has no CP namespace counterpart, so the lookup throws TypeLoadException.
            Assert.Throws<TypeLoadException>(() => factory.InstantiateAPI("ZALNERO.dll;ZALNERO.Classes.Settings", "CP"));

            // A configuration that names no server class gets the built-in one.
            ISettings settings = new Settings();
            settings.SetSettingAsString("Communications", "RestURL", "http://127.0.0.1:5080");
            Assert.IsType<ZALNERO.Communications.Rest>(new Factory(settings).NewServerInstance());

            // A factory built from a class map alone takes its crypto and account helper from the default configuration.
            var mapped = new Factory(new System.Collections.Generic.Dictionary<string, string>());
            Assert.IsType<ZALNERO.Crypto.WPF.DPAPI>(mapped.NewDefaultCrypto());
            Assert.IsType<ZALNERO.Accounts.Windows.LocalAccount>(mapped.NewLocalAccountHelper());
        }

        [Fact]
        public void PoliciesFromWorkstationSettings()
        {
            IFactory factory = new Factory();
            IAuthPolicies policies = factory.NewAuthPolicies();
            PolicyHelper.PoliciesFromSettings(factory, policies, factory.CurrentConfiguration(), "Workstation", "KeyCount", "Workstation/method{0:X2}");
            Assert.True(policies.Count > 1);
            IAuthPolicy password = policies.GetPolicyByMethod("PASSWORD");
            Assert.Equal(PolicyType.Know, password.PolicyKind);
            Assert.Equal("ZALNERO.Auth.Password.dll;ZALNERO.Auth.Password.MainWindow", password.PolicyClassName);
        }

        [Fact]
        public void EncryptionWithTpmWrappedKeys()
        {
            // A fresh temp folder on each run.
            Environment.SetEnvironmentVariable("TPM_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "tpm-" + Guid.NewGuid()));
            CryptoKeyObject keys = Encrypter.GenerateNewCryptographicKeys();
            // The key object is wrapped for "user-1", and the same id must be given to unwrap it.
            CryptoKeyObject wrapped = Encrypter.EncryptCryptographicKey(keys, "user-1");
            Assert.True(wrapped.IsKeyObjectEncrypted);
            CryptoDataObject data = Encrypter.EncryptData(keys, new byte[] { 1, 2, 3 });

            CryptoKeyObject unwrapped = Encrypter.DecryptCryptographicKey(wrapped, "user-1");
            Assert.Equal(new byte[] { 1, 2, 3 }, Encrypter.DecryptData(unwrapped, data));

            // Flipping one bit of the ciphertext makes decryption throw instead of returning
            // altered bytes.
            data.CipherBytes[0] ^= 1;
            Assert.Throws<CryptographicException>(() => Encrypter.DecryptData(unwrapped, data));
        }

        [Fact]
        public void DpapiProtectUnprotect()
        {
            ICrypto crypto = new Factory().NewDefaultCrypto();
            crypto.Protect(new byte[] { 7, 8, 9 }, out byte[] protectedBytes);
            // Protected output must differ from the input, and only UnProtect brings back the
            // three bytes.
            Assert.NotEqual(new byte[] { 7, 8, 9 }, protectedBytes);
            crypto.UnProtect(protectedBytes, out byte[] plain);
            Assert.Equal(new byte[] { 7, 8, 9 }, plain);
        }

        [Fact]
        public void DatabaseSavesAndFindsUserPolicies()
        {
            // A new GUID per run keeps this user's rows apart from earlier runs in the same
            // database.
            string userId = Guid.NewGuid().ToString();
            Assert.True(Database.SaveUserData(userId, "alice@corp", "alice@corp.example", "alice", new List<string> { "Alice.Smith" }).Result);
            Database.SavePolicy(userId, new Policy
            {
                PolicyId = userId + "-p",
                PolicyName = "Offline",
                AuthMethods = new List<AuthMethod> { new AuthMethod { AuthMethodId = userId + "-m", AuthMethodName = "totp", AuthMethodEnabled = true } }
            });

            // The login name saved as "Alice.Smith" is found from "alice.smith", and at 624 also
            // from "AliceSmith" when the flag is true.
            Assert.Equal("Alice.Smith", Database.FindLoginUsernameFor("alice.smith"));
            Assert.Equal("Alice.Smith", Database.FindLoginUsernameForLocal("AliceSmith", true));
            Assert.Equal(userId, Database.FindLoginUserFor("Alice.Smith").UserId);
            List<Policy> policies = Database.GetPoliciesForAsync(userId).Result;
            // The nested Single calls require exactly one policy holding exactly one method.
            Assert.Equal("totp", Assert.Single(Assert.Single(policies).AuthMethods).AuthMethodName);

            // Deleting the user's policies leaves none for that id.
            Database.DeletePolicyFor(userId);
            Assert.Empty(Database.GetPoliciesForAsync(userId).Result);
        }
    }
}
