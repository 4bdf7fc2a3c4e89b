/*
 * Runs as a Windows service that listens for TCP connections on the loopback interface, port 5000,
 * and processes newline-delimited text commands of the form command|payload. OnStart opens the
 * listener and starts a background thread that accepts clients; each client is served on a
 * thread-pool task that reads lines until the connection closes, dispatches on the command name
 * and writes one JSON-serialized result line back on the same stream. The key save and delete
 * commands go straight to Database methods. FIDO enrollment reads a device through a FIDO service,
 * then encrypts the credential ID and public key with the user's own cryptographic keys, which are
 * created and stored on first use, before saving them. A shared cancellation token source, guarded
 * by a lock, lets a cancel command interrupt the enrollment in progress.
 */
using ZALNERO.Interfaces;
using ZALNERO.Offline.Enrollment.Services;
using static ZALNERO.Offline.Enrollment.Services.FidoService;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNERO.Offline.Enrollment.WinService
{
    public partial class DataWriter : ServiceBase
    {
        /// <summary>
        /// Static and shared by every task; it supplies the log here and, in
        /// GetFidoServiceInstance, the configuration and the service instance.
        /// </summary>
        private static IFactory factory = new Factory("Server.configuration");
        private static ILog Log = factory.NewLogInstance();
        /// <summary>
        /// Third value of the status returned when no device is found; the other enrollment
        /// failures use 0, so a client can tell the two apart.
        /// </summary>
        private const int NO_FIDO_DEVICES_FOUND_ERROR_CODE = -1;

        /// <summary>
        /// Controls the accept loop; OnStart sets it to true before the listener thread starts, and
        /// OnStop clears it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Static because the static LogMessage writes to it, so the constructor must run before
        /// anything is logged.
        /// </summary>
        private static EventLog eventLog;
        private TcpListener listener;
        private Thread serverThread;
        /// <summary>
        /// Replaced by each enrollment with the freshly read device list; it is an instance field,
        /// so concurrent client tasks share it.
        /// </summary>
        private System.Collections.Generic.List<FidoDeviceInfo> fidoDeviceInfoList;

        /// <summary>
        /// One source per enrollment, replaced by the next EnrollFidoDevice call; _cancelLock
        /// serializes that replacement with CancelEnrollFidoDevice.
        /// </summary>
        private CancellationTokenSource enrollmentCancellationTokenSource;
        private readonly object _cancelLock = new object();

        private enum LogMessageType
        {
            DEBUG,
            ERROR
        }

        public DataWriter()
        {
            InitializeComponent();
            eventLog = new EventLog();
            // Turns off the base class's automatic start and stop entries; the service writes its
            // own through the event log configured below.
            AutoLog = false;
            // Registers the source and its log only when the source is missing, so later starts
            // reuse the existing registration.
            if (!EventLog.SourceExists("WAC"))
            {
                EventLog.CreateEventSource("WAC", "RapidIdentity Client for Windows");
            }
            eventLog.Source = "WAC";
            eventLog.Log = "RapidIdentity Client for Windows";
        }

        protected override void OnStart(string[] args)
        {
            eventLog.WriteEntry("ZALNERO.Offline.Enrollment.WinService: In OnStart");
            _running = true;
            // Binding to IPAddress.Loopback accepts connections only from processes on the same
            // machine.
            listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            serverThread = new Thread(ListenForRequests);
            serverThread.Start();
        }

        /// <summary>
        /// Clearing _running and then stopping the listener makes the blocked AcceptTcpClient
        /// throw; the loop logs the exception, sees the flag is false and exits.
        /// </summary>
        protected override void OnStop()
        {
            _running = false;
            listener.Stop();
            serverThread.Abort();
            eventLog.WriteEntry("ZALNERO.Offline.Enrollment.WinService: In On stop");
        }

        /// <summary>
        /// Each iteration accepts one client and hands it to a task without awaiting it, so the
        /// loop goes straight back to accepting and clients are served concurrently. An exception
        /// in one iteration is logged and the loop keeps going while _running is true.
        /// </summary>
        private void ListenForRequests()
        {
            eventLog.WriteEntry("ZALNERO.Offline.Enrollment.WinService: ListenForRequests start");
            while (_running)
            {
                try
                {
                    eventLog.WriteEntry("Waiting for TCP client connection...");
                    var client = listener.AcceptTcpClient();
                    // HandleClient catches all its own exceptions, so this un-awaited task does
                    // not end in an unobserved fault.
                    Task.Run(async () => await HandleClient(client));
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry($"Exception in ListenForRequests: {e}");
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// The using blocks dispose the writer, reader, stream and client in reverse order when the
        /// loop ends or an exception escapes. Commands on one connection run one after another
        /// because enrollment is awaited inside the read loop, so a cancel must arrive on another
        /// connection to reach an enrollment that is still running.
        /// </summary>
        private async Task HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                {
                    string request;
                    // ReadLine returns null once the client closes its side, which ends the loop
                    // and the connection.
                    while ((request = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(request)) continue;

                        // A limit of 2 splits only at the first '|', so the payload may itself
                        // contain '|'. For example, "DeleteTotpKeys|a|b" gives the command
                        // "DeleteTotpKeys" and the payload "a|b", while "CancelEnrollFidoDevice"
                        // alone gives a null payload.
                        var parts = request.Split(new[] { '|' }, 2);
                        var command = parts[0];
                        var payload = parts.Length > 1 ? parts[1] : null;

                        // An unknown command matches no case, so nothing is written back for it.
                        switch (command)
                        {
                            case "SaveCryptographicKeys":
                                // The continue moves to the next line without writing a reply.
                                // "SaveCryptographicKeys|" yields an empty, non-null payload,
                                // which passes this check.
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for saving cryptographic keys.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing save cryptographic key command...");
                                SaveCryptographicKey(writer, payload);
                                break;
                            case "SaveTotpKeys":
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for saving totp keys.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing save totp key command...");
                                SaveTotpKey(writer, payload);
                                break;
                            case "DeleteTotpKeys":
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for deleting totp keys.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing delete totp key command...");
                                DeleteTotpKey(writer, payload);
                                break;
                            case "EnrollFidoDevice":
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for enrolling fido device.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing enroll fido device command...");
                                await EnrollFidoDevice(writer, payload);
                                break;
                            // Needs no payload and writes no reply.
                            case "CancelEnrollFidoDevice":
                                LogMessage("Processing cancel enroll fido device command...");
                                CancelEnrollFidoDevice();
                                break;
                            case "UpdateFidoDevice":
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for updating fido device.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing update fido device command...");
                                await UpdateFidoKey(writer, payload);
                                break;
                            case "DeleteFidoDevice":
                                if (payload == null)
                                {
                                    LogMessage("Invalid payload for deleting fido device.", LogMessageType.ERROR);
                                    continue;
                                }

                                LogMessage("Processing delete fido device command...");
                                await DeleteFidoKey(writer, payload);
                                break;
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                eventLog.WriteEntry("Client disconnected: " + ex.Message);
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry($"Exception in HandleClient: {ex}");
            }
        }

        /// <summary>
        /// Replies with the JSON boolean from the save. If deserialization or writing throws, the
        /// error is only logged and the client gets no line.
        /// </summary>
        private void SaveCryptographicKey(StreamWriter writer, string payload)
        {
            try
            {
                var cryptographicKeys = JsonConvert.DeserializeObject<CryptographicKey>(payload);
                var result = SaveCryptographicKey(cryptographicKeys);
                writer.WriteLine(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message);
                Log.Error("SaveCryptographicKey: " + e.Message);
            }
        }
        /// <summary>
        /// Blocks on the asynchronous Database call; GetAwaiter().GetResult() rethrows the original
        /// exception rather than an AggregateException. Any failure becomes false, which
        /// SaveFidoKey checks.
        /// </summary>
        private bool SaveCryptographicKey(CryptographicKey cryptographicKey)
        {
            try
            {
                eventLog.WriteEntry("Processing Save Cryptographic Key command...");

                return Database.SaveCryptographicKeyForAsync(cryptographicKey).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message);
                Log.Error("SaveCryptographicKey: " + e.Message);
                return false;
            }
        }
        private void SaveTotpKey(StreamWriter writer, string payload)
        {
            try
            {
                eventLog.WriteEntry("Processing Save Totp Key command...");

                // The payload must be JSON for a TotpKey; the result is serialized exactly as
                // Database returns it.
                var result = Database.SaveAuthKeysForAsync(JsonConvert.DeserializeObject<TotpKey>(payload)).GetAwaiter().GetResult();
                writer.WriteLine(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message);
                Log.Error("SaveTotpKey: " + e.Message);
            }
        }
        private void DeleteTotpKey(StreamWriter writer, string payload)
        {
            try
            {
                // The payload is passed as a raw string, not as JSON.
                var result = Database.DeleteTotpKeysForAsync(payload).GetAwaiter().GetResult();
                writer.WriteLine(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message);
                Log.Error("DeleteTotpKey: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a fresh service from the current configuration on each call; Initialize has to
        /// run before GetFidoService. If the returned object is not an IFidoService, the as cast
        /// gives null, and the next call on it throws inside EnrollFidoDevice's try, which reports
        /// a failure status.
        /// </summary>
        private IFidoService GetFidoServiceInstance()
        {
            var settings = factory.CurrentConfiguration();
            var _enrollment = factory.NewServiceInstance();
            _enrollment.Initialize(settings);
            return _enrollment.GetFidoService() as IFidoService;
        }

        /// <summary>
        /// Each outcome writes one JSON line: the no-device status, the device response when it
        /// failed or was cancelled, a failure status when saving fails, a failure status on any
        /// exception, or the device response on success.
        /// </summary>
        private async Task EnrollFidoDevice(StreamWriter writer, string payload)
        {
            // Disposes the previous enrollment's source and installs a new one, so a cancel that
            // arrives after this point applies to this enrollment.
            lock (_cancelLock)
            {
                enrollmentCancellationTokenSource?.Dispose();
                enrollmentCancellationTokenSource = new CancellationTokenSource();
            }

            var enrollmentCancellationToken = enrollmentCancellationTokenSource.Token;

            try
            {
                var _FidoService = GetFidoServiceInstance();

                fidoDeviceInfoList = _FidoService.GetFIDODeviceList();
                Log.Debug($"Service: Fido devices found: {fidoDeviceInfoList.Count}");

                // An empty device list stops here, before the payload is even deserialized.
                if (fidoDeviceInfoList.Count <= 0)
                {
                    var fidoVerificationStatus = new FidoVerificationStatus(false, CtapStatus.CTAP1_ERR_OTHER, NO_FIDO_DEVICES_FOUND_ERROR_CODE);
                    LogMessage("Service: No fido devices found", LogMessageType.ERROR);
                    writer.WriteLine(JsonConvert.SerializeObject(fidoVerificationStatus));
                    return;
                }

                FidoEnrollPayload fidoEnrollPayload = JsonConvert.DeserializeObject<FidoEnrollPayload>(payload);
                var enrollResponse = await _FidoService.ReadDeviceToVerifyCredentials(fidoDeviceInfoList, fidoEnrollPayload, enrollmentCancellationToken);
                LogMessage($"Service: Fido enrollment result: AttestResponse - {enrollResponse.IsVerificationSuccessful}");
                LogMessage($"Service: Fido enrollment result: CtapStatus     - {enrollResponse.CtapStatus}");
                LogMessage($"Service: Fido enrollment result: Cancellation   - {enrollmentCancellationToken.IsCancellationRequested}");

                // Any of these three conditions returns the device response unchanged and saves
                // nothing; a cancellation counts even when the device reported success.
                if (!enrollResponse.IsVerificationSuccessful ||
                    enrollResponse.CtapStatus != CtapStatus.CTAP1_ERR_SUCCESS ||
                    enrollmentCancellationToken.IsCancellationRequested)
                {
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(enrollResponse));
                    return;
                }

                // Stores the credential ID and public key that the device verification produced.
                var isFidoKeysSaved = await SaveFidoKey(writer, fidoEnrollPayload, enrollResponse.FidoCredentialId, enrollResponse.FidoPublicKey);
                LogMessage($"Service: Fido keys save status: {isFidoKeysSaved}");
                if (!isFidoKeysSaved)
                {
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(new FidoVerificationStatus(false, CtapStatus.CTAP1_ERR_OTHER, 0)));
                    return;
                }

                await writer.WriteLineAsync(JsonConvert.SerializeObject(enrollResponse));
            }
            catch (Exception e)
            {
                LogMessage("Service: Error: " + e.Message, LogMessageType.ERROR);
                var fidoVerificationStatus = new FidoVerificationStatus(false, CtapStatus.CTAP1_ERR_OTHER, 0);
                await writer.WriteLineAsync(JsonConvert.SerializeObject(fidoVerificationStatus));
            }
        }

        /// <summary>
        /// Cancels only a source that exists and has not been cancelled, so a repeated cancel, or
        /// one sent with no enrollment started, does nothing.
        /// </summary>
        private void CancelEnrollFidoDevice()
        {
            lock (_cancelLock)
            {
                if (enrollmentCancellationTokenSource != null &&
                    !enrollmentCancellationTokenSource.IsCancellationRequested)
                {
                    Log.Error("Service: Cancel fido enrollment command recieved");
                    enrollmentCancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Has no try block: a bad payload or database error propagates to HandleClient's catch,
        /// which logs it and closes the connection because that catch sits outside the read loop.
        /// </summary>
        private async Task UpdateFidoKey(StreamWriter writer, string payload)
        {
            var result = await Database.UpdateFidoAuthKeyNameForAsync(JsonConvert.DeserializeObject<WebAuthnKey>(payload));
            await writer.WriteLineAsync(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// The payload is the raw key ID string; exceptions propagate the same way as in
        /// UpdateFidoKey.
        /// </summary>
        private async Task DeleteFidoKey(StreamWriter writer, string payload)
        {
            var result = await Database.DeleteFidoKeysUsingKeyIdAsync(payload);
            await writer.WriteLineAsync(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Every message goes to the event log whatever its level; only the factory log
        /// distinguishes debug from error.
        /// </summary>
        private static void LogMessage(string message, LogMessageType logMessageType = LogMessageType.DEBUG)
        {
            eventLog.WriteEntry(message);
            switch (logMessageType)
            {
                case LogMessageType.DEBUG:
                    Log.Debug(message);
                    break;
                case LogMessageType.ERROR:
                    Log.Error(message);
                    break;
                default:
                    Log.Debug(message);
                    break;
            }
        }

        /// <summary>
        /// Looks up the user's stored cryptographic keys and, if none exist, generates new ones,
        /// encrypts them for the user ID and stores them as Base64 under a new ID; otherwise it
        /// decrypts the stored keys. The credential ID and public key are then each encrypted into
        /// cipher bytes, IV and MAC, which are Base64-encoded into one WebAuthnKey record.
        /// Exceptions propagate to EnrollFidoDevice.
        /// </summary>
        private async Task<bool> SaveFidoKey(StreamWriter writer, FidoEnrollPayload fidoEnrollPayload, string credentialId, string publicKey)
        {
            var cryptographicKeys = await Database.FindCryptographicKeyForAsync(fidoEnrollPayload.user.UserID);
            CryptoKeyObject cryptoKeyObject;
            if (cryptographicKeys == null)
            {
                cryptoKeyObject = Encrypter.GenerateNewCryptographicKeys();

                var encryptedCryptoKeyObject = Encrypter.EncryptCryptographicKey(cryptoKeyObject, fidoEnrollPayload.user.UserID);
                // Throwing here becomes a failure status in EnrollFidoDevice's catch.
                if (encryptedCryptoKeyObject.IsKeyObjectEncrypted == false)
                {
                    throw new Exception("Could not encrypt cryptographic keys.");
                }

                // Guid format "N" gives 32 hex digits with no hyphens.
                var cryptographicKey = new CryptographicKey
                {
                    CryptographicKeyId = Guid.NewGuid().ToString("N"),
                    UserId = fidoEnrollPayload.user.UserID,
                    AesKey = Convert.ToBase64String(encryptedCryptoKeyObject.AesKey),
                    HmacKey = Convert.ToBase64String(encryptedCryptoKeyObject.HmacKey)
                };
                // The new keys are stored before use so that later enrollments for this user find
                // and decrypt them.
                if (!SaveCryptographicKey(cryptographicKey))
                {
                    throw new Exception("Error saving new cryptographic keys");
                }
            }
            else
            {
                cryptoKeyObject = Encrypter.DecryptCryptographicKey(new CryptoKeyObject(cryptographicKeys, true), fidoEnrollPayload.user.UserID);
            }

            // Catches a null result from either key generation or decryption.
            if (cryptoKeyObject == null)
            {
                throw new ArgumentException("Invalid cryptographic key state, cannot use these for further operation");
            }

            // credentialId must be valid Base64, or FromBase64String throws a FormatException;
            // publicKey is taken as text and encoded as UTF-8 bytes.
            CryptoDataObject encryptedCryptoCredentialIdDataObject = Encrypter.EncryptData(cryptoKeyObject, Convert.FromBase64String(credentialId));
            CryptoDataObject encryptedCryptoPublicKeyDataObject = Encrypter.EncryptData(cryptoKeyObject, Encoding.UTF8.GetBytes(publicKey));
            var webAuthnKey = new WebAuthnKey
            {
                WebAuthnKeyId = Guid.NewGuid().ToString("N"),
                CredentialId = Convert.ToBase64String(encryptedCryptoCredentialIdDataObject.CipherBytes),
                CredentialIdIV = Convert.ToBase64String(encryptedCryptoCredentialIdDataObject.IV),
                CredentialIdMAC = Convert.ToBase64String(encryptedCryptoCredentialIdDataObject.MAC),
                PublicKey = Convert.ToBase64String(encryptedCryptoPublicKeyDataObject.CipherBytes),
                PublicKeyIV = Convert.ToBase64String(encryptedCryptoPublicKeyDataObject.IV),
                PublicKeyMAC = Convert.ToBase64String(encryptedCryptoPublicKeyDataObject.MAC),
                UserId = fidoEnrollPayload.user.UserID,
                RecordCreationDate = DateTime.UtcNow,
                LastRecordAccessDate = DateTime.UtcNow,
                WebAuthnKeyName = fidoEnrollPayload.FidoDeviceName
            };
            var isFidoKeysSaved = await Database.SaveAuthKeysForAsync(webAuthnKey);
            // Logs the save result at error level, whether it is true or false.
            Log.Error("FidoVerifyRegistration registration DB Save: " + isFidoKeysSaved);

            encryptedCryptoCredentialIdDataObject.Dispose();
            encryptedCryptoPublicKeyDataObject.Dispose();
            return isFidoKeysSaved;
        }
    }
}
