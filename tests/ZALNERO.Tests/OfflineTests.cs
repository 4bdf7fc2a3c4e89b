/*
 * Runs the offline enrollment path end to end against a real DataWriter service. The fixture
 * starts that service under mono-service from the test output folder and waits for it to accept
 * connections on port 5000. The tests send it commands through TcpService and read the results
 * back through Database. Each test instance keys its rows on a fresh random user id. TOTP and FIDO
 * secrets are encrypted with per-user keys, which are saved wrapped through the service before the
 * encrypted material. The last test turns the static server-connection flag off so that sign-in
 * must use cached data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OtpNet;
using Xunit;
using ZALNERO.Auth.OTP;
using ZALNERO.Interfaces;
using ZALNERO.Offline.Enrollment;
using ZALNERO.Offline.Enrollment.Services;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;
using static ZALNERO.Offline.Enrollment.Services.FidoService;

namespace ZALNERO.Tests
{
    /// <summary>
    /// The DataWriter service run by mono-service from the test folder (the install folder, so it writes
    /// the database the tests read), with its own TPM and FIDO key stand-ins. It holds port 5000 and the
    /// process-wide TPM folder, so these tests run alone.
    /// </summary>
    public class DataWriterFixture : IDisposable
    {
        /// <summary>
        /// The mono-service process; Dispose kills it and waits for it to exit.
        /// </summary>
        private readonly Process _service;
        /// <summary>
        /// Passed to mono-service with -l. The GUID in the name keeps two fixtures from sharing one
        /// lock file, and Dispose deletes it after the process has gone.
        /// </summary>
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "datawriter-" + Guid.NewGuid() + ".lock");

        public DataWriterFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid());
            // These are set on the test process before the start info is built, so the child
            // inherits both folders. Anything in this process that reads the same variables sees
            // the same folders.
            Environment.SetEnvironmentVariable("TPM_STANDIN_DIR", Path.Combine(folder, "tpm"));
            Environment.SetEnvironmentVariable("FIDO_STANDIN_DIR", Path.Combine(folder, "fido"));
            // Waits up to 60 seconds (60 tries, one second apart) while something still accepts on
            // port 5000. If the port is still taken after that, the service is started anyway.
            for (int i = 0; i < 60 && PortOpen(); i++)
            {
                Thread.Sleep(1000); // another DataWriter on this machine
            }
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + _lockFile + " ZALNERO.Offline.Enrollment.WinService.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            };
            // These two variables reach only the child. The FIDO tests enroll with PIN 2468 and
            // expect 1111 to be refused. The cancel test sends its cancel 500 ms in, which falls
            // inside this 1500 ms touch wait.
            start.EnvironmentVariables["FIDO_STANDIN_PIN"] = "2468";
            start.EnvironmentVariables["FIDO_STANDIN_TOUCH_MS"] = "1500";
            _service = Process.Start(start);
            // Waits at most 100 × 200 ms = 20 s for the port to open. If it never opens, the
            // constructor still returns without error.
            for (int i = 0; i < 100 && !PortOpen(); i++)
            {
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// A successful connect means something is listening; the using block closes the connection
        /// at once.
        /// </summary>
        private static bool PortOpen()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 5000)) { return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone before its lock file is deleted.
            _service.Kill();
            _service.WaitForExit();
            File.Delete(_lockFile);
        }
    }

    /// <summary>
    /// Keeps this collection from running alongside others, because the fixture changes
    /// process-wide environment variables and holds port 5000.
    /// </summary>
    [CollectionDefinition("DataWriter", DisableParallelization = true)]
    public class DataWriterCollection : ICollectionFixture<DataWriterFixture> { }

    [Collection("DataWriter")]
    public class OfflineTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes under its own user id.
        /// </summary>
        private readonly string _userId = "u-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// A string payload is sent as it is, so Send&lt;bool&gt;("DeleteTotpKeys", _userId) sends
        /// the bare id. Any other payload is serialized to JSON. The reply is deserialized to T.
        /// </summary>
        private static T Send<T>(string command, object payload)
        {
            return JsonConvert.DeserializeObject<T>(TcpService.Instance.SendRequest(command, payload as string ?? JsonConvert.SerializeObject(payload)));
        }

        /// <summary>
        /// Saves only the wrapped copy of the keys through the service and returns the unwrapped
        /// keys, so the caller can encrypt data that the service later decrypts.
        /// </summary>
        private CryptoKeyObject SaveNewCryptographicKeys()
        {
            CryptoKeyObject keys = Encrypter.GenerateNewCryptographicKeys();
            CryptoKeyObject wrapped = Encrypter.EncryptCryptographicKey(keys, _userId);
            Assert.True(Send<bool>("SaveCryptographicKeys", new CryptographicKey
            {
                CryptographicKeyId = Guid.NewGuid().ToString("N"),
                UserId = _userId,
                AesKey = Convert.ToBase64String(wrapped.AesKey),
                HmacKey = Convert.ToBase64String(wrapped.HmacKey)
            }));
            return keys;
        }

        private static ITotpService NewTotpService()
        {
            // Follows the order the program uses: the enrollment instance must be initialized with
            // the current configuration before it hands out its TOTP service.
            IFactory factory = new Factory();
            IEnrollment enrollment = factory.NewServiceInstance();
            enrollment.Initialize(factory.CurrentConfiguration());
            return (ITotpService)enrollment.GetTotpService();
        }

        // TOTP tab: delete, new seed, code checked, keys and encrypted seed saved; then the OTP window's offline check.
        [Fact]
        public void TotpEnrollmentSavedThroughServiceAndCheckedOffline()
        {
            // Must return true even for a new id that has no rows, which also clears anything left
            // for it.
            Assert.True(Send<bool>("DeleteTotpKeys", _userId));
            ITotpService totp = NewTotpService();
            totp.GetTotpEnrollmentUri("alice", out string seed);
            // A code from an unrelated random 20-byte key is refused, while one from the returned
            // seed is accepted, so validation is tied to the new seed.
            Assert.False(totp.ValidateTotp(new Totp(KeyGeneration.GenerateRandomKey(20)).ComputeTotp()));
            Assert.True(totp.ValidateTotp(new Totp(Base32Encoding.ToBytes(seed)).ComputeTotp()));

            // The seed is Base32 text and is converted to its bytes before encryption, matching
            // how Base32Encoding.ToBytes reads it for the codes.
            CryptoDataObject encrypted = Encrypter.EncryptData(SaveNewCryptographicKeys(), Encrypter.FromBase32String(seed));
            Assert.True(Send<bool>("SaveTotpKeys", new TotpKey
            {
                TotpKeyId = Guid.NewGuid().ToString("N"),
                UserId = _userId,
                Seed = Convert.ToBase64String(encrypted.CipherBytes),
                IV = Convert.ToBase64String(encrypted.IV),
                MAC = Convert.ToBase64String(encrypted.MAC)
            }));

            // The offline check is given only the user, a code and configuration, never the seed.
            // A pass therefore depends on what was saved for this id.
            Assert.True(OTPViewModelBase.VerifyOfflineOTP(ScreenTests.NewUser("alice", _userId), new Totp(Base32Encoding.ToBytes(seed)).ComputeTotp(), new Factory().CurrentConfiguration()).Result);

            Assert.True(Send<bool>("DeleteTotpKeys", _userId));
            Assert.False(Database.IsTotpEnrolled(_userId).Result);
        }

        private FidoVerificationStatus Enroll(string pin, string name)
        {
            return Send<FidoVerificationStatus>("EnrollFidoDevice", new FidoEnrollPayload
            {
                ChallengeBytes = Encrypter.GetNewKey(32),
                rpId = "127.0.0.1:5080",
                user = new FidoUserDetail { UserID = _userId, SamAccountName = "alice", UserDisplayName = "alice" },
                FidoDevicePin = pin,
                FidoApplicationUserName = "alice",
                FidoDeviceName = name
            });
        }

        // FIDO tab: a wrong PIN, an enrollment, the same key again, rename and delete; the saved key answers an assertion.
        [Fact]
        public void FidoEnrollmentWithStandInKey()
        {
            // A wrong PIN fails with PIN_INVALID and leaves no device row for the user.
            Assert.Equal(CtapStatus.CTAP2_ERR_PIN_INVALID, Enroll("1111", "Work key").CtapStatus);
            Assert.Empty(Database.GetFidoDeviceListForAsync(_userId).Result);

            FidoVerificationStatus enrolled = Enroll("2468", "Work key");
            Assert.True(enrolled.IsVerificationSuccessful);
            WebAuthnKey key = Database.GetFidoDeviceListForAsync(_userId).Result.Single();
            Assert.Equal("Work key", key.WebAuthnKeyName);
            // The saved key pair is read, unwrapped with the user id, and then used to decrypt the
            // credential id and the public key, each stored as cipher, IV and MAC.
            CryptoKeyObject keys = Encrypter.DecryptCryptographicKey(new CryptoKeyObject(Database.FindCryptographicKeyForAsync(_userId).Result, true), _userId);
            byte[] credentialId = Encrypter.DecryptData(keys, new CryptoDataObject(key.CredentialIdIV, key.CredentialId, key.CredentialIdMAC));
            byte[] publicKey = Encrypter.DecryptData(keys, new CryptoDataObject(key.PublicKeyIV, key.PublicKey, key.PublicKeyMAC));
            FidoService fido = new FidoService();
            // An assertion with a fresh 32-byte challenge verifies against the decrypted public
            // key and credential id, which shows the stored values match the authenticator.
            Assert.True(fido.FidoAssert(fido.GetFIDODeviceList()[0].Path, "127.0.0.1:5080", publicKey, credentialId, Encrypter.GetNewKey(32)).verified);

            // Enrolling the same authenticator again is refused with CREDENTIAL_EXCLUDED, even
            // under a different name.
            Assert.Equal(CtapStatus.CTAP2_ERR_CREDENTIAL_EXCLUDED, Enroll("2468", "Home key").CtapStatus);

            // The rename is matched on WebAuthnKeyId alone; only the name is sent with it.
            Assert.True(Send<bool>("UpdateFidoDevice", new WebAuthnKey { WebAuthnKeyId = key.WebAuthnKeyId, WebAuthnKeyName = "Desk key" }));
            Assert.Equal("Desk key", Database.GetFidoDeviceListForAsync(_userId).Result.Single().WebAuthnKeyName);
            Assert.True(Send<bool>("DeleteFidoDevice", key.WebAuthnKeyId));
            Assert.False(Database.IsFidoEnrolled(_userId).Result);
        }

        // The FIDO tab's cancel: its own connection, one line, while the service waits for the touch.
        [Fact]
        public async Task FidoEnrollmentCancelledBeforeTouch()
        {
            // Enrollment runs on another thread while this one sends the cancel. The 500 ms delay
            // lets the service reach its touch wait first.
            Task<FidoVerificationStatus> enrolling = Task.Run(() => Enroll("2468", "Work key"));
            await Task.Delay(500);
            // The cancel uses a second connection carrying a single command line with no payload;
            // disposing the writer and client closes it.
            using (TcpClient cancel = new TcpClient("127.0.0.1", 5000))
            using (StreamWriter writer = new StreamWriter(cancel.GetStream()) { AutoFlush = true })
            {
                writer.WriteLine("CancelEnrollFidoDevice");
            }
            // The pending enrollment ends with KEEPALIVE_CANCEL and saves no device.
            Assert.Equal(CtapStatus.CTAP2_ERR_KEEPALIVE_CANCEL, (await enrolling).CtapStatus);
            Assert.False(Database.IsFidoEnrolled(_userId).Result);
        }

        // Sign-in while the server cannot be reached: the cached user gets the cached offline policy it is enrolled for.
        [Fact]
        public void OfflineSignInOffersCachedPolicies()
        {
            // The user, policy and key rows are written straight to the local database rather than
            // through the service.
            Assert.True(Database.SaveUserData(_userId, "alice@corp", "alice@corp", "alice", new List<string> { "offline-" + _userId }).Result);
            Database.SavePolicy(_userId, new Policy
            {
                PolicyId = "p-" + _userId,
                PolicyName = "Offline TOTP",
                AuthMethods = new List<AuthMethod> { new AuthMethod { AuthMethodId = "m-" + _userId, AuthMethodName = "totp", AuthMethodEnabled = true } }
            });
            // This test never decrypts the key, so seed, IV and MAC hold a dash. The row only
            // gives the user a TOTP enrollment.
            Assert.True(Database.SaveAuthKeysForAsync(new TotpKey { TotpKeyId = "t-" + _userId, UserId = _userId, Seed = "-", IV = "-", MAC = "-" }).Result);

            IFactory factory = new Factory();
            IAuthPolicies workstation = factory.NewAuthPolicies();
            // Builds the workstation's policies from its settings section. The format gives two
            // hex digits per method key, so method 10 reads from Workstation/method0A.
            PolicyHelper.PoliciesFromSettings(factory, workstation, factory.CurrentConfiguration(), "Workstation", "KeyCount", "Workstation/method{0:X2}");
            IRapidIdentityAPI server = factory.NewServerInstance();
            server.Initialize(factory.CurrentConfiguration());
            IUser user = factory.NewUser();
            // The sign-in name is built from the same id in upper case. The assertion below
            // expects the offline lookup to resolve it to _userId.
            user.SessionAccount.SetSettingAsString("useridentity", "username", "OFFLINE-" + _userId);
            // The flag is static. The finally block sets it back even if the lookup throws, so
            // later tests see the server as reachable.
            Utilities.ISConnection = false;
            try
            {
                server.GetUserPolicies(user, workstation);
            }
            finally
            {
                Utilities.ISConnection = true;
            }
            Assert.Equal(_userId, user.UserID);
            // Exactly one policy set is offered, holding a single method, totp.
            IAuthPolicies offered = user.AuthPolicies.Single();
            Assert.Equal(1, offered.Count);
            Assert.NotNull(offered.GetPolicyByMethod("totp"));
        }
    }
}
