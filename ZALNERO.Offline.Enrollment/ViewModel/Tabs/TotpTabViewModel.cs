/*
 * Drives the TOTP tab of an offline enrollment window. At construction it checks whether the
 * current user already has a TOTP key, then shows either the enrollment screen with a fresh seed
 * and QR code or the reset screen. TotpViewSelector maps the CurrentComponentView value to one of
 * three WPF data templates, so setting that property is how every method switches screens.
 * Enrollment checks the typed code against TotpSeed, encrypts the seed with the user's
 * cryptographic keys and sends the result over TcpService. Reset passes through a confirmation
 * view, deletes the stored keys over TcpService and then issues a new seed, with errors caught in
 * each command and shown through UserMessage.
 */
using ZALNERO.Interfaces;
using ZALNERO.Offline.Enrollment.Services;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Encryption;
using ZALNERO.RapidIdentityAPI.Database;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows;

namespace ZALNERO.Offline.Enrollment.ViewModel.Tabs
{
    /// <summary>
    /// The three screens the tab can show; CurrentComponentView holds one of them and
    /// TotpViewSelector turns it into a template.
    /// </summary>
    public enum TotpComponentViews
    {
        EnrollmentView,
        ResetView,
        ConfirmReset
    }

    public class TotpViewSelector : DataTemplateSelector
    {
        public DataTemplate EnrollmentViewTemplate { get; set; }
        public DataTemplate ResetViewTemplate { get; set; }
        public DataTemplate ConfirmResetViewTemplate { get; set; }

        /// <summary>
        /// Anything that is not a TotpComponentViews, including null, falls back to the enrollment
        /// template. So does an enum value outside the three named ones, such as a value cast from
        /// the integer 7.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is TotpComponentViews totpComponentView)
            {
                switch (totpComponentView)
                {
                    case TotpComponentViews.EnrollmentView:
                        return EnrollmentViewTemplate;
                    case TotpComponentViews.ResetView:
                        return ResetViewTemplate;
                    case TotpComponentViews.ConfirmReset:
                        return ConfirmResetViewTemplate;
                    default:
                        return EnrollmentViewTemplate;
                }
            }
            return EnrollmentViewTemplate;
        }
    }

    public class TotpTabViewModel : EnrollmentViewModelBase
    {
        /// <summary>
        /// These are static, so one factory, log and settings object is shared by every instance of
        /// this view model; they are created when the type is first used.
        /// </summary>
        private static IFactory factory = new ZALNERO.RapidIdentityAPI.Factory("Server.configuration");
        private static ILog Log = factory.NewLogInstance();
        private static ISettings clientConfig = factory.CurrentConfiguration();

        private TotpComponentViews _currentComponentView;
        private IUser _user;
        private string _enteredTotpCode;
        private string _totpSeed;
        private BitmapImage _qrCodeImageData;
        private string _userMessage;

        /// <summary>
        /// PropertyChanged is raised only when the value differs, and that notification is what
        /// lets the view re-run TotpViewSelector and swap screens.
        /// </summary>
        public TotpComponentViews CurrentComponentView
        {
            get => _currentComponentView;
            set
            {
                if (_currentComponentView != value)
                {
                    _currentComponentView = value;
                    OnPropertyChanged(nameof(CurrentComponentView));
                }
            }
        }

        public IUser User
        {
            get => _user;
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));
                }
            }
        }
        public string EnteredTotpCode
        {
            get => _enteredTotpCode;
            set
            {
                if (_enteredTotpCode != value)
                {
                    _enteredTotpCode = value;
                    OnPropertyChanged(nameof(EnteredTotpCode));
                }
            }
        }

        /// <summary>
        /// Base32 seed for the current enrollment. It must stay the same between NewTotpSeed and
        /// EnrollTotpDevice, because both the code check and EncryptTotpSeed read it.
        /// </summary>
        public string TotpSeed
        {
            get => _totpSeed;
            set
            {
                if (_totpSeed != value)
                {
                    _totpSeed = value;
                    OnPropertyChanged(nameof(TotpSeed));
                }
            }
        }

        public BitmapImage QrCodeImageData
        {
            get => _qrCodeImageData;
            set
            {
                if (_qrCodeImageData != value)
                {
                    _qrCodeImageData = value;
                    OnPropertyChanged(nameof(QrCodeImageData));
                }
            }
        }

        public string UserMessage
        {
            get => _userMessage;
            set
            {
                if (_userMessage != value)
                {
                    _userMessage = value;
                    OnPropertyChanged(nameof(UserMessage));
                }
            }
        }

        /// <summary>
        /// True only when the message field holds non-blank text and the narrator flag from the
        /// base class is set.
        /// </summary>
        public bool IsTotpUserMessageValidForNarration => !string.IsNullOrWhiteSpace(_userMessage) && IsNarratorActive;

        public ICommand EnrollmentCommand { get; }
        public ICommand TryResetCommand { get; }
        public ICommand ConfirmResetCommand { get; }
        public ICommand CancelResetCommand { get; }

        public event EventHandler EntryComplete;

        public TotpTabViewModel()
        {

            User = SharedUtility.GetCurrentUser();
            // The enrollment check runs on a pool thread and the constructor waits for its result,
            // so the first view is chosen before any command is created.
            var isTotpEnrolled = Task.Run(() => Database.IsTotpEnrolled(User.UserID)).GetAwaiter().GetResult();
            
            if (isTotpEnrolled)
            {
                CurrentComponentView = TotpComponentViews.ResetView;
            }
            else
            {
                // A failure while creating the seed leaves TotpSeed and the QR image unset but
                // still shows the enrollment view, with the error text on screen.
                try
                {
                    NewTotpSeed();
                }
                catch (Exception ex)
                {
                    UserMessage = "We ran into some error";
                    Log.Error(ex.Message);
                }
                CurrentComponentView = TotpComponentViews.EnrollmentView;
            }

            // Enrollment is enabled only while CanExecuteEnrollTotpDevice accepts the typed code.
            // The other three commands have no condition and only change the view or delete keys.
            EnrollmentCommand = new RelayCommand(async obj => await EnrollTotpDevice(), obj => CanExecuteEnrollTotpDevice(obj));
            TryResetCommand = new RelayCommand(obj => TryResetTotpDevice());
            ConfirmResetCommand = new RelayCommand(obj => ConfirmResetTotpDevice());
            CancelResetCommand = new RelayCommand(obj => CancelResetTotpDevice());
        }

        /// <summary>
        /// The FIDO tab is disabled for the whole run and re-enabled in finally whatever the
        /// outcome. The typed code is cleared after every attempt, so each try needs a freshly
        /// typed code.
        /// </summary>
        private async Task EnrollTotpDevice()
        {
            SharedUtility.TabHelper.SetFidoTabEnabledStatus(false);
            try
            {
                IEnrollment server;

                try
                {
                    server = factory.NewServiceInstance();
                    server.Initialize(clientConfig);
                    server.GetTotpService();
                    ITotpService _totpService = new ZALNERO.Offline.Enrollment.Services.TotpService();
                    _totpService.SetSeed(TotpSeed);
                    // TotpSeed is set by the constructor or ConfirmResetTotpDevice; the entered code is trimmed
                    // and checked against that seed with a tolerance argument of 1 before anything
                    // is encrypted or saved.
                    if (_totpService.ValidateTotp(EnteredTotpCode.Trim(), 1))
                    {
                        // EncryptTotpSeed may first create and save the user's cryptographic keys.
                        // If that save fails it throws, which lands in the catch below and shows
                        // the generic error.
                        var totpKey = await EncryptTotpSeed();

                        var totpKeyPayload = JsonConvert.SerializeObject(totpKey);
                        // The server reply is parsed as a JSON boolean; true moves the tab to the
                        // reset view, so the device now shows as enrolled.
                        var isTotpKeyAdded = JsonConvert.DeserializeObject<bool>(await Task.Run(() => TcpService.Instance.SendRequest("SaveTotpKeys", totpKeyPayload)));

                        if (isTotpKeyAdded)
                        {
                            Log.Debug("Totp key saved successfully for User: " + User.UserID);
                            CurrentComponentView = TotpComponentViews.ResetView;                
                        }
                        else
                        {
                            UserMessage = "TOTP Key was not saved";
                        }                        
                    }
                    else
                    {
                        UserMessage = "Invalid TOTP authentication code entered";
                        Log.Error(UserMessage);
                    }
                }
                catch (Exception ex)
                {
                    UserMessage = "We ran into some error";
                    Log.Error(ex.Message);
                }
            }
            finally
            {
                EnteredTotpCode = "";
                SharedUtility.TabHelper.SetFidoTabEnabledStatus(true);
            }
        }

        /// <summary>
        /// Accepts only non-blank text made entirely of ASCII digits: "123456" passes, while
        /// "12a456" and "12 34" fail. Length is not checked here, so "1" passes and is left to
        /// ValidateTotp.
        /// </summary>
        private bool CanExecuteEnrollTotpDevice(object parameter)
        {
            return !string.IsNullOrWhiteSpace(EnteredTotpCode) && EnteredTotpCode.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Only moves to the confirmation screen; nothing is deleted until ConfirmResetTotpDevice
        /// runs.
        /// </summary>
        private void TryResetTotpDevice()
        {
            try
            {
                CurrentComponentView = TotpComponentViews.ConfirmReset;
            }
            catch (Exception ex)
            {
                UserMessage = "TOTP reset failed";
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the user's stored TOTP keys over TcpService, sending the user ID as the payload.
        /// Only on a true reply does it issue a new seed and QR code, clear the message and typed
        /// code, and return to enrollment. On false the confirmation view stays with an error
        /// message. If NewTotpSeed throws after a successful delete, the catch shows the generic
        /// error and the view stays on confirmation.
        /// </summary>
        private void ConfirmResetTotpDevice()
        {
            try
            {

                    var deleteTOtpkeyOnTCP = TcpService.Instance.SendRequest("DeleteTotpKeys", User.UserID);
                    var status_deleted = JsonConvert.DeserializeObject<bool>(deleteTOtpkeyOnTCP);

                    if (status_deleted == true)
                    {
                        NewTotpSeed();
                        UserMessage = "";
                        EnteredTotpCode = "";
                        CurrentComponentView = TotpComponentViews.EnrollmentView;
                    }
                    else
                    {
                        UserMessage = "Error deleting TOTP keys.";
                    }
                
               

            }
            catch (Exception ex)
            {
                UserMessage = "We ran into some error";
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Issues a new seed and its QR code. The enrollment URI comes back with the new seed,
        /// through the out parameter, which is kept in TotpSeed for the later code check and
        /// encryption.
        /// </summary>
        private void NewTotpSeed()
        {
            // The enrollment URI is built from the current username, while the stored keys are
            // looked up and saved by User.UserID.
            IEnrollment server = factory.NewServiceInstance();
            server.Initialize(clientConfig);
            var _totpService = server.GetTotpService() as ITotpService;
            string enrollmentPath = _totpService.GetTotpEnrollmentUri(SharedUtility.GetCurrentUsername(), out string totpSeed, "RI");
            TotpSeed = totpSeed;
            QrCodeImageData = SharedUtility.QrHelper.GenerateQRCode(enrollmentPath);
        }

        /// <summary>
        /// Returns to the reset view without contacting the server.
        /// </summary>
        private void CancelResetTotpDevice()
        {
            try
            {
                CurrentComponentView = TotpComponentViews.ResetView;
            }
            catch (Exception ex)
            {
                UserMessage = "TOTP cancel reset failed";
                Log.Error(ex.Message);
            }
        }
        #region TotpMethodHelper
        /// <summary>
        /// Builds the TotpKey record that EnrollTotpDevice sends. It first gets the user's AES and
        /// HMAC key pair. If the database has none, a new pair is generated, encrypted for the user
        /// and stored through SaveCryptographicKeys, and the unencrypted pair is used. Otherwise
        /// the stored pair is decrypted. Every failure path throws instead of returning null.
        /// </summary>
        private async Task<TotpKey> EncryptTotpSeed()
        {
            CryptographicKey key = await Database.FindCryptographicKeyForAsync(User.UserID);
            CryptoKeyObject cryptoKeyObject;

            if (key == null)
            {
                cryptoKeyObject = Encrypter.GenerateNewCryptographicKeys();              

                CryptoKeyObject encryptedKeyObject = Encrypter.EncryptCryptographicKey(cryptoKeyObject, User.UserID);

                // Stops before anything is sent if the new key pair could not be encrypted.
                if (!encryptedKeyObject.IsKeyObjectEncrypted)
                {
                    throw new Exception("Could not encrypt cryptographic keys.");
                }

                // Only the encrypted forms of the two keys, Base64 encoded, go into the stored
                // record. It gets a fresh 32-character hex ID from the "N" Guid format.
                CryptographicKey cryptographicKeyPayload = new CryptographicKey()
                {
                    CryptographicKeyId = $"{Guid.NewGuid():N}",
                    UserId = User.UserID,
                    AesKey = Convert.ToBase64String(encryptedKeyObject.AesKey),
                    HmacKey = Convert.ToBase64String(encryptedKeyObject.HmacKey),
                };

                var cryptograhicKeyPayloadJson = JsonConvert.SerializeObject(cryptographicKeyPayload);

                var isCryptographicKeyAdded = JsonConvert.DeserializeObject<bool>(TcpService.Instance.SendRequest("SaveCryptographicKeys", cryptograhicKeyPayloadJson));

                if (isCryptographicKeyAdded)
                {
                    Log.Debug("Cryptographic key saved successfully for User: " + User.UserID);
                }
                else
                {
                    throw new InvalidOperationException("Cryptographic Key was not saved.");
                }
            }
            else
            {
                // The stored record is wrapped in a CryptoKeyObject and decrypted for this user; a
                // null result is caught by the check below.
                var cryptoKeyObjectFromKey = new CryptoKeyObject(key, true);
                cryptoKeyObject = Encrypter.DecryptCryptographicKey(cryptoKeyObjectFromKey, User.UserID);
            }

            if(cryptoKeyObject == null)
            {
                throw new ArgumentException("Invalid cryptographic key state, cannot use these for further operation");
            }
            // The seed is decoded from Base32 to raw bytes before encryption, so the cipher text
            // covers those bytes rather than the Base32 text.
            var totpSeedBytes = Encrypter.FromBase32String(TotpSeed);
            CryptoDataObject encryptedTotpSeed = Encrypter.EncryptData(cryptoKeyObject, totpSeedBytes);

            // Cipher text, IV and MAC are each Base64 encoded so the record serializes to JSON as
            // plain strings. All three travel together, since the IV and MAC belong to this one
            // encryption.
            TotpKey totpKey = new TotpKey
            {
                TotpKeyId = $"{Guid.NewGuid():N}",
                UserId = User.UserID,
                Seed = Convert.ToBase64String(encryptedTotpSeed.CipherBytes),
                IV = Convert.ToBase64String(encryptedTotpSeed.IV),
                MAC = Convert.ToBase64String(encryptedTotpSeed.MAC)
            };
            // The data object is disposed only after its bytes have been copied into the Base64
            // strings above.
            encryptedTotpSeed.Dispose();

            return totpKey;
        }
        #endregion
    }
}
