/*
 * Runs the FIDO tab of a WPF enrollment screen. It loads the current user's WebAuthn keys from the
 * database and drives add, rename and delete flows by sending JSON requests through TcpService.
 * Two enum properties, CurrentFidoComponentView and CurrentEnrollmentComponentView, choose what is
 * displayed, and the two selector classes at the end map those values to DataTemplates.
 * SelectedFidoDeviceIndex, SelectedFidoDeviceItem and UserMessage are shared by every flow. Each
 * successful flow ends in RefreshAndShowDashboard, which reloads the keys and resets the
 * selection. An enrollment in progress can be cancelled once per attempt over a separate TCP
 * connection.
 */
using ZALNERO.Interfaces;
using ZALNERO.Offline.Enrollment.Services;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ZALNERO.Offline.Enrollment.Services.FidoService;

namespace ZALNERO.Offline.Enrollment.ViewModel.Tabs
{
    public class FidoTabViewModel : EnrollmentViewModelBase, INotifyPropertyChanged, IVMUser, IVMUserEvent
    {
        /// <summary>
        /// Static, so the factory, log and settings are built once when the type is first used and
        /// are shared by every instance; clientConfig is read again by GetRpId on each attestation.
        /// </summary>
        static ZALNERO.Interfaces.IFactory factory = new RapidIdentityAPI.Factory("Server.configuration");
        private static ZALNERO.Interfaces.ILog Log = factory.NewLogInstance();
        private static ISettings clientConfig = factory.CurrentConfiguration();

        /// <summary>
        /// Bound through FidoViewSelector to pick the dashboard, enrollment, edit or delete
        /// template; each flow moves between views by assigning this property.
        /// </summary>
        private FidoComponentViews _currentFidoComponentView;

        public FidoComponentViews CurrentFidoComponentView
        {
            get
            {
                return _currentFidoComponentView;
            }
            set
            {
                if (_currentFidoComponentView != value)
                {
                    _currentFidoComponentView = value;
                    OnPropertyChanged(nameof(CurrentFidoComponentView));
                }
            }
        }

        /// <summary>
        /// Only matters while the outer view is EnrollmentView; FidoEnrollmentViewSelector maps it
        /// to the add-device form or the waiting-for-attestation template.
        /// </summary>
        private EnrollmentComponentViews _currentEnrollmentComponentView;

        public EnrollmentComponentViews CurrentEnrollmentComponentView
        {
            get
            {
                return _currentEnrollmentComponentView;
            }
            set
            {
                if (_currentEnrollmentComponentView != value)
                {
                    _currentEnrollmentComponentView = value;
                    OnPropertyChanged(nameof(CurrentEnrollmentComponentView));
                }
            }
        }

        private IUser _user;

        public IUser User
        {
            get
            {
                return _user;
            }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));
                }
            }
        }

        /// <summary>
        /// Kept in step only by the WebauthnKeyCollection setter, so the bound UI can show or hide
        /// the key list without counting items itself.
        /// </summary>
        private bool _webauthnKeyListHasItems;
        public bool WebauthnKeyListHasItems
        {
            get
            {
                return _webauthnKeyListHasItems;
            }
            set
            {
                if (_webauthnKeyListHasItems != value)
                {
                    _webauthnKeyListHasItems = value;
                    OnPropertyChanged(nameof(WebauthnKeyListHasItems));
                }
            }
        }

        /// <summary>
        /// Plain list from the last database load, used by BeginAttestation's duplicate-name check;
        /// RefreshWebAuthnKeys guarantees it is non-null afterwards, even when loading fails.
        /// </summary>
        private List<WebAuthnKey> _webauthnKeyList;

        public List<WebAuthnKey> WebauthnKeyList
        {
            get
            {
                return _webauthnKeyList;
            }
            set
            {
                if (_webauthnKeyList != value)
                {
                    _webauthnKeyList = value;
                    OnPropertyChanged(nameof(WebauthnKeyList));
                }
            }
        }

        /// <summary>
        /// Assign through WebauthnKeyCollection rather than this field, because only the setter
        /// raises change notification and recomputes WebauthnKeyListHasItems.
        /// </summary>
        public ObservableCollection<WebAuthnKey> _webauthnKeyCollection;

        public ObservableCollection<WebAuthnKey> WebauthnKeyCollection
        {
            get
            {
                return _webauthnKeyCollection;
            }
            set
            {
                if (_webauthnKeyCollection != value)
                {
                    _webauthnKeyCollection = value;
                    OnPropertyChanged(nameof(WebauthnKeyCollection));
                    // A null collection or one with zero items gives false; for example, a refresh
                    // returning three keys gives true.
                    if (_webauthnKeyCollection == null || _webauthnKeyCollection?.Count == 0)
                    {
                        WebauthnKeyListHasItems = false;
                    }
                    else
                    {
                        WebauthnKeyListHasItems = true;
                    }
                }
            }
        }

        private WebAuthnKey _selectedFidoDeviceItem;

        public WebAuthnKey SelectedFidoDeviceItem
        {
            get
            {
                return _selectedFidoDeviceItem;
            }
            set
            {
                if (_selectedFidoDeviceItem != value)
                {
                    _selectedFidoDeviceItem = value;
                    OnPropertyChanged(nameof(SelectedFidoDeviceItem));
                }
            }
        }

        /// <summary>
        /// ShowEditView and ShowDeleteView treat index 0 as "no real device selected" and refuse to
        /// continue; RefreshAndShowDashboard puts it back to 0 after every reload.
        /// </summary>
        private int _selectedFidoDeviceIndex;

        public int SelectedFidoDeviceIndex
        {
            get
            {
                return _selectedFidoDeviceIndex;
            }
            set
            {
                if (_selectedFidoDeviceIndex != value)
                {
                    _selectedFidoDeviceIndex = value;
                    OnPropertyChanged(nameof(SelectedFidoDeviceIndex));
                }
            }
        }

        private string _userMessage;

        public string UserMessage
        {
            get
            {
                return _userMessage;
            }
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
        /// True only when there is non-blank text to read and the narrator flag from the base class
        /// is set.
        /// </summary>
        public bool IsWebAuthnUserMessageValidForNarration => !String.IsNullOrWhiteSpace(_userMessage) && IsNarratorActive;

        private string _enrollmentDeviceName;
        public string EnrollmentDeviceName
        {
            get
            {
                return _enrollmentDeviceName;
            }
            set
            {
                if (_enrollmentDeviceName != value)
                {
                    _enrollmentDeviceName = value;
                    OnPropertyChanged(nameof(EnrollmentDeviceName));
                    // IsEnrollmentDeviceStateValid is computed from this value, so its
                    // notification is raised here too for bindings to re-evaluate it.
                    OnPropertyChanged(nameof(IsEnrollmentDeviceStateValid));
                }
            }
        }

        private string _enrollmentDevicePin;
        public string EnrollmentDevicePin
        {
            get
            {
                return _enrollmentDevicePin;
            }
            set
            {
                if (_enrollmentDevicePin != value)
                {
                    _enrollmentDevicePin = value;
                    OnPropertyChanged(nameof(EnrollmentDevicePin));
                    OnPropertyChanged(nameof(IsEnrollmentDeviceStateValid));
                }
            }
        }

        private bool _isEnrollmentDevicePinVisible = false;
        public bool IsEnrollmentDevicePinVisible
        {
            get
            {
                return _isEnrollmentDevicePinVisible;
            }
            set
            {
                if (_isEnrollmentDevicePinVisible != value)
                {
                    _isEnrollmentDevicePinVisible = value;
                    OnPropertyChanged(nameof(IsEnrollmentDevicePinVisible));
                }
            }
        }

        /// <summary>
        /// Both the name and the PIN must contain a non-whitespace character; a name of "Key1" with
        /// a PIN of " " gives false.
        /// </summary>
        public bool IsEnrollmentDeviceStateValid
        {
            get
            {
                return !String.IsNullOrWhiteSpace(EnrollmentDeviceName) && !String.IsNullOrWhiteSpace(EnrollmentDevicePin);
            }
        }

        /// <summary>
        /// Filled per attestation from the RestURL setting through GetRpId and sent as the
        /// relying-party id in the enroll payload.
        /// </summary>
        private string _rpId = null;
        public string RpId
        {
            get
            {
                return _rpId;
            }
            set
            {
                if (_rpId != value)
                {
                    _rpId = value;
                    OnPropertyChanged(nameof(RpId));
                }
            }
        }

        /// <summary>
        /// Replaced on every attestation attempt with a new value from Encrypter.GetNewKey, so one
        /// challenge is never sent twice.
        /// </summary>
        private byte[] _challengeBytes;
        public byte[] ChallengeBytes
        {
            get
            {
                return _challengeBytes;
            }
            set
            {
                if (_challengeBytes != value)
                {
                    _challengeBytes = value;
                    OnPropertyChanged(nameof(ChallengeBytes));
                }
            }
        }

        public ICommand ShowDashboardViewCommand { get; }

        /// <summary>
        /// Size argument passed to Encrypter.GetNewKey when the challenge is made.
        /// </summary>
        private int FIDO_CHALLENGE_SIZE_IN_BYTES = 32;

        /// <summary>
        /// Guards CancelAttestation so repeated clicks during one attempt send the cancel command
        /// only once.
        /// </summary>
        private bool isEnrollmentCancellationAlreadyRequested = false;

        public ICommand BeginEnrollmentCommand { get; }

        public ICommand BeginAttestationCommand { get; }

        public ICommand CancelAttestationCommand { get; }

        public ICommand CancelEnrollmentCommand { get; }

        public ICommand ShowEditViewCommand { get; }
        public ICommand SaveEditCommand { get; }
        public ICommand CancelEditCommand { get; }

        private string _editedFidoDeviceName;
        public string EditedFidoDeviceName
        {
            get
            {
                return _editedFidoDeviceName;
            }
            set
            {
                if (_editedFidoDeviceName != value)
                {
                    _editedFidoDeviceName = value;
                    OnPropertyChanged(nameof(EditedFidoDeviceName));
                    // IsDeviceNameValid is derived from this value, so its change is announced
                    // alongside it.
                    OnPropertyChanged(nameof(IsDeviceNameValid));
                }
            }
        }

        public bool IsDeviceNameValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(EditedFidoDeviceName))
                {
                    return false;
                }
                // Valid only when the trimmed text differs from the selected key's current name;
                // for example, " Key1 " against "Key1" gives false. It reads
                // SelectedFidoDeviceItem, so a selection is expected, which ShowEditView ensures
                // by refusing index 0.
                return EditedFidoDeviceName.Trim() != SelectedFidoDeviceItem.WebAuthnKeyName;
            }
        }

        public ICommand ShowDeleteViewCommand { get; }
        public ICommand ConfirmDeleteCommand { get; }
        public ICommand CancelDeleteCommand { get; }


        /// <summary>
        /// User must be set before RefreshWebAuthnKeys, because the database query reads
        /// User.UserID.
        /// </summary>
        public FidoTabViewModel()
        {
            User = SharedUtility.GetCurrentUser();
            RefreshWebAuthnKeys();
            SelectedFidoDeviceIndex = 0; // Select [Add New Device] row at launch

            CurrentFidoComponentView = FidoComponentViews.DashboardView;

            // Each command wraps one private flow step; the async steps are awaited inside their
            // lambdas so failures surface within those methods.
            ShowDashboardViewCommand = new RelayCommand((obj) => { ShowDashboardView(); });
            BeginEnrollmentCommand = new RelayCommand((obj) => { BeginEnrollment(); });
            CancelEnrollmentCommand = new RelayCommand((obj) => { CancelEnrollment(); });
            BeginAttestationCommand = new RelayCommand(async (obj) => { await BeginAttestation(); });
            CancelAttestationCommand = new RelayCommand(async (obj) => { await CancelAttestation(); });
            
            ShowEditViewCommand = new RelayCommand((obj) => { ShowEditView(); });
            SaveEditCommand = new RelayCommand(async (obj) => { await SaveEdit(); });
            CancelEditCommand = new RelayCommand((obj) => { CancelEdit(); });

            ShowDeleteViewCommand = new RelayCommand((obj) => { ShowDeleteView(); });
            ConfirmDeleteCommand = new RelayCommand(async (obj) => { await ConfirmDelete(); });
            CancelDeleteCommand = new RelayCommand((obj) => { CancelDelete(); });
        }

        /// <summary>
        /// Clears UserMessage as it switches views, so any message meant to survive a return to the
        /// dashboard has to be set after this call.
        /// </summary>
        private void ShowDashboardView()
        {
            UserMessage = "";
            CurrentFidoComponentView = FidoComponentViews.DashboardView;
        }

        // Enrollment flow: ShowEnrollmentView -> BeginEnrollment -> BeginAttestation/CancelAttestation -> RefreshAndShowDashboard
        // Note 'BeginEnrollment' and 'CancelEnrollment' take user back and forth between dashboard and attestation views directly

        private void ShowEnrollmentView()
        {
            EnrollmentDeviceName = string.Empty;
            EnrollmentDevicePin = string.Empty;

            CurrentFidoComponentView = FidoComponentViews.EnrollmentView;
            CurrentEnrollmentComponentView = EnrollmentComponentViews.AddDeviceView;
        }

        /// <summary>
        /// Entry from the dashboard; clears the message and then shows the empty add-device form.
        /// </summary>
        private void BeginEnrollment()
        {
            UserMessage = "";
            ShowEnrollmentView();
        }

        /// <summary>
        /// Validates the form, builds the enroll payload, shows the attestation view while the
        /// request runs on a pool thread, then maps the returned CTAP status to a message. On any
        /// failure the user goes back to the add-device form; on success the dashboard is
        /// refreshed.
        /// </summary>
        private async Task BeginAttestation()
        {
            Log.Error("");
            Log.Error("Starting fido attestation");
            // Turns off the TOTP tab for the whole attempt; the finally block turns it back on for
            // every exit path, including the early validation returns.
            SharedUtility.TabHelper.SetTotpTabEnabledStatus(false);
            UserMessage = "";
            // Resetting the flag here lets each new attempt be cancelled once. CancelAttestation
            // also clears it when its request could not be sent, so the user can try again.
            isEnrollmentCancellationAlreadyRequested = false;
            try
            {
                if (string.IsNullOrWhiteSpace(EnrollmentDeviceName))
                {
                    UserMessage = "Please enter device name";
                    return;
                }
                if (string.IsNullOrWhiteSpace(EnrollmentDevicePin))
                {
                    UserMessage = "Please enter device pin";
                    return;
                }

                // The trimmed name is what gets validated and sent; "  Key A " becomes "Key A".
                // The duplicate test further down compares it case-sensitively with names in
                // WebauthnKeyList as loaded at the last refresh, so "key a" passes when only "Key
                // A" exists.
                var NormalizedFidoDeviceName = EnrollmentDeviceName.Trim();

                // Make sure fido device name contains at least one letter or digit.
                if (!Regex.IsMatch(NormalizedFidoDeviceName, "[A-Za-z0-9]"))
                {
                    UserMessage = "Please provide a valid FIDO device name";
                    return;
                }
                // Verify that no other keys are named the same as this one.
                if (WebauthnKeyList.Any(device => device.WebAuthnKeyName.Equals(NormalizedFidoDeviceName.Trim())))
                {
                    UserMessage = "Another device is already enrolled with the same name";
                    return;
                }

                // A new challenge is made each attempt, before RpId is read, so even a rejected
                // RpId leaves a fresh challenge in place.
                ChallengeBytes = Encrypter.GetNewKey(FIDO_CHALLENGE_SIZE_IN_BYTES);
                // A missing or blank RestURL makes GetRpId return null, which is caught just below
                // and stops the attempt before anything is sent.
                RpId = GetRpId(clientConfig);
                if (string.IsNullOrWhiteSpace(RpId))
                {
                    UserMessage = "Invalid RpId";
                    return;
                }

                // Build payload for enrollment service
                ZALNERO.Offline.Enrollment.Services.FidoService.FidoUserDetail FidoDeviceUser = new FidoService.FidoUserDetail()
                {
                    UserID = User.UserID,
                    SamAccountName = User.SamAccountName ?? User.UserID,
                    UserDisplayName = User.SamAccountName ?? User.UserID,
                };
                // User name and display name fall back to UserID when SamAccountName is null; the
                // PIN and trimmed device name travel in the same serialized payload.
                ZALNERO.Offline.Enrollment.Services.FidoService.FidoEnrollPayload FidoEnrollPayload = new FidoService.FidoEnrollPayload()
                {
                    ChallengeBytes = ChallengeBytes,
                    rpId = RpId,
                    user = FidoDeviceUser,
                    FidoDevicePin = EnrollmentDevicePin,
                    FidoApplicationUserName = SharedUtility.GetCurrentUsername(),
                    FidoDeviceName = NormalizedFidoDeviceName
                };

                // Switched before the request is sent, so the attestation template and its cancel
                // command are showing while the device interaction is awaited.
                CurrentEnrollmentComponentView = EnrollmentComponentViews.AttestationView;
                var serializedFidoEnrollmentPayload = JsonConvert.SerializeObject(FidoEnrollPayload);
                // The request runs on a pool thread and is awaited, so the UI thread stays free
                // and CancelAttestation can still run while waiting.
                var serializedAttestationResponse = await Task.Run(() =>
                {
                    return TcpService.Instance.SendRequest("EnrollFidoDevice", serializedFidoEnrollmentPayload);
                });

                // A null or blank reply counts as failure; ShowEnrollmentView clears the name and
                // PIN but keeps the message just set.
                if (string.IsNullOrWhiteSpace(serializedAttestationResponse))
                {
                    Log.Error("Fido registration operation failed: Invalid response");
                    UserMessage = "FIDO device enrollment failed";
                    ShowEnrollmentView();
                }
                else
                {
                    // The reply is deserialized as FidoVerificationStatus; CtapStatus picks the
                    // message, and OperationStatus is consulted only in the default case.
                    var attestationVerificationStatus = JsonConvert.DeserializeObject<ZALNERO.Offline.Enrollment.Services.FidoService.FidoVerificationStatus>(serializedAttestationResponse);
                    switch (attestationVerificationStatus.CtapStatus)
                    {
                        case ZALNERO.Offline.Enrollment.Services.CtapStatus.Success:
                            Log.Debug("Fido registration successful");
                            RefreshAndShowDashboard();
                            break;
                        case ZALNERO.Offline.Enrollment.Services.CtapStatus.CTAP2_ERR_PIN_INVALID:
                            Log.Error("Fido registration operation failed: Invalid pin");
                            UserMessage = "Please enter the correct FIDO pin";
                            break;
                        case ZALNERO.Offline.Enrollment.Services.CtapStatus.CTAP2_ERR_ACTION_TIMEOUT:
                            Log.Error("Fido registration operation failed: Action timeout");
                            UserMessage = "FIDO enrollment action timed out";
                            break;
                        case ZALNERO.Offline.Enrollment.Services.CtapStatus.CTAP2_ERR_CREDENTIAL_EXCLUDED:
                            Log.Error("FIDO registration operation failed: Cannot re-register existing device");
                            UserMessage = "Cannot register the same device again";
                            break;
                        default:
                            // An OperationStatus of -1 with an unmatched CtapStatus is reported as
                            // no security key being present; any other value gets the generic
                            // failure text plus the status in the log.
                            if (attestationVerificationStatus.OperationStatus == -1)
                            {
                                UserMessage = "No FIDO device detected. Please insert your security key.";
                                Log.Error($"Fido registration operation failed: No fido devices found");
                            }
                            else
                            {
                                UserMessage = "FIDO device enrollment failed";
                                Log.Error($"Fido registration operation failed: {attestationVerificationStatus.CtapStatus}");
                            }
                            break;
                    }
                    // Every non-success status, including PIN and timeout errors, returns to the
                    // add-device form so the user can re-enter name and PIN.
                    if ((attestationVerificationStatus.CtapStatus) != ZALNERO.Offline.Enrollment.Services.CtapStatus.Success)
                    {
                        ShowEnrollmentView();
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection, serialization and deserialization errors alike; the user sees
                // one generic message and the form is reset.
                Log.Error($"Error attesting fido device: {ex.Message}");
                UserMessage = "Error enrolling new FIDO device";
                ShowEnrollmentView();
            }
            finally
            {
                SharedUtility.TabHelper.SetTotpTabEnabledStatus(true);
            }
        }

        /// <summary>
        /// Sends a single cancel line over a new TCP connection, then returns to the add-device
        /// form. If connecting or writing throws, the flag is cleared and the view is left
        /// unchanged.
        /// </summary>
        private async Task CancelAttestation()
        {
            // Only the first cancel of an attempt sends anything. Later clicks do nothing until
            // BeginAttestation resets the flag, or the send failed.
            if (!isEnrollmentCancellationAlreadyRequested)
            {
                // This is necessary to prevent doubling up TCP cancellation requests if the user spams it
                isEnrollmentCancellationAlreadyRequested = true;

                // Make TCP request to server to cancel enrollment
                var serviceCancelCommand = $"CancelEnrollFidoDevice";
                try
                {
                    using (var cancelClient = new TcpClient())
                    {
                        // A separate TcpClient is used here, apart from the TcpService request
                        // that BeginAttestation may still be awaiting.
                        await cancelClient.ConnectAsync("127.0.0.1", 5000);
                        using (var stream = cancelClient.GetStream())
                        using (var writer = new System.IO.StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                        {
                            // AutoFlush makes the newline-terminated command go out before the
                            // writer and stream are disposed.
                            await writer.WriteLineAsync(serviceCancelCommand);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Error cancelling fido attestation: {ex.Message}");
                    isEnrollmentCancellationAlreadyRequested = false;
                    return;
                }
                // Reached only after the command was written; BeginAttestation may also reset this
                // view when its own reply arrives.
                ShowEnrollmentView();
            }
        }

        /// <summary>
        /// Resets the inner view as well, so the next BeginEnrollment starts at the add-device form
        /// rather than a leftover attestation view.
        /// </summary>
        private void CancelEnrollment()
        {
            ShowDashboardView();
            CurrentEnrollmentComponentView = EnrollmentComponentViews.AddDeviceView;
        }

        // Edit flow: ShowEditView -> SaveEdit/CancelEdit -> ShowDashboardView

        private void ShowEditView()
        {
            // Index 0 is the add-device row, not a key, so editing is refused with a message.
            if (SelectedFidoDeviceIndex == 0)
            {
                UserMessage = "Please select a valid FIDO device";
                return;
            }
            // The edit box starts with the current name, so IsDeviceNameValid is false until the
            // text actually changes.
            EditedFidoDeviceName = SelectedFidoDeviceItem.WebAuthnKeyName;
            CurrentFidoComponentView = FidoComponentViews.EditView;
        }

        /// <summary>
        /// Renames the selected key. The duplicate check uses a fresh database list rather than
        /// WebauthnKeyList. Only the key id and new name are sent to UpdateFidoDevice, and the
        /// dashboard is refreshed only when the reply parses as true.
        /// </summary>
        private async Task SaveEdit()
        {
            if (SelectedFidoDeviceItem == null)
            {
                UserMessage = "No FIDO device selected";
                return;
            }
            var NormalizedFidoDeviceName = EditedFidoDeviceName.Trim();

            // Make sure fido device name contains at least one letter or digit.
            if (!Regex.IsMatch(NormalizedFidoDeviceName, "[A-Za-z0-9]"))
            {
                UserMessage = "Please provide a valid FIDO device name";
                return;
            }
            // Verify that no other keys are named the same as this one.
            var userFidoKeys = await Database.GetFidoDeviceListForAsync(User.UserID);
            // The comparison is case-sensitive and includes the selected key itself, so saving its
            // unchanged name is reported as a duplicate.
            if (userFidoKeys.Any(device => device.WebAuthnKeyName.Equals(NormalizedFidoDeviceName)))
            {
                UserMessage = "Another device is already enrolled with the same name";
                return;
            }

            var keyObj = new WebAuthnKey()
            {
                WebAuthnKeyId = SelectedFidoDeviceItem.WebAuthnKeyId,
                WebAuthnKeyName = NormalizedFidoDeviceName
            };
            var serializedFidoUpdatePayload = JsonConvert.SerializeObject(keyObj);
            var serializedUpdateResult = await Task.Run(() =>
            {
                return TcpService.Instance.SendRequest("UpdateFidoDevice", serializedFidoUpdatePayload);
            });
            // True only for a non-blank reply that deserializes to true; a blank reply or "false"
            // both give false, and a reply that is not a bool throws.
            bool updateResult = !string.IsNullOrWhiteSpace(serializedUpdateResult) && JsonConvert.DeserializeObject<bool>(serializedUpdateResult);
            if (updateResult)
            {
                RefreshAndShowDashboard();
            }
            else
            {
                // On failure the user stays in the edit view with the typed name, so they can
                // retry or cancel.
                UserMessage = "Error updating FIDO key name";
            }
        }

        private void CancelEdit()
        {
            ShowDashboardView();
        }

        // Delete flow: ShowDeleteView -> ConfirmDelete/CancelDelete -> ShowDashboardView

        private void ShowDeleteView()
        {
            // Same guard as ShowEditView: index 0 is not a deletable key.
            if (SelectedFidoDeviceIndex == 0)
            {
                UserMessage = "Please select a valid FIDO device";
                return;
            }
            CurrentFidoComponentView = FidoComponentViews.DeleteView;
        }

        /// <summary>
        /// Sends the selected key's id as the raw request body, reloads the dashboard whatever the
        /// outcome, and reports failure afterwards.
        /// </summary>
        private async Task ConfirmDelete()
        {
            var serializedDeleteResult = await Task.Run(() =>
            {
                return TcpService.Instance.SendRequest("DeleteFidoDevice", SelectedFidoDeviceItem.WebAuthnKeyId);
            });
            bool deleteResult = !string.IsNullOrWhiteSpace(serializedDeleteResult) && JsonConvert.DeserializeObject<bool>(serializedDeleteResult);
            RefreshAndShowDashboard();
            // Checked after RefreshAndShowDashboard because ShowDashboardView blanks UserMessage;
            // setting the error first would erase it.
            if (!deleteResult)
            {
                UserMessage = "Error deleting FIDO key";
            }
        }

        private void CancelDelete()
        {
            ShowDashboardView();
        }

        // 'WebAuthnKeyList' is a list used to find corresponding WebAuthnKeyId of selected item.
        // 'WebAuthnKeyCollection' is used for data binding.
        private void RefreshWebAuthnKeys()
        {
            try
            {
                // Runs the async query on a pool thread and blocks until it finishes; a null
                // result becomes an empty list so later Any and collection construction have a
                // list to use.
                WebauthnKeyList = Task.Run(() => Database.GetFidoDeviceListForAsync(User.UserID)).GetAwaiter().GetResult();
                if (WebauthnKeyList == null)
                {
                    WebauthnKeyList = new List<WebAuthnKey>();
                }
            }
            catch (Exception ex)
            {
                // On any exception the list is emptied rather than left stale, and the user gets a
                // message.
                WebauthnKeyList = new List<WebAuthnKey>();
                UserMessage = "Error fetching WebAuthn keys";
                Log.Error($"Error fetching webauthn keys: {ex.Message}");
            }
            // Always built from a non-null list, so the setter sets WebauthnKeyListHasItems from
            // the actual count.
            WebauthnKeyCollection = new ObservableCollection<WebAuthnKey>(WebauthnKeyList);
        }

        /// <summary>
        /// Order matters: reload keys, reset the selection to the add-device row, then show the
        /// dashboard, which also clears the message.
        /// </summary>
        private void RefreshAndShowDashboard()
        {
            RefreshWebAuthnKeys();
            SelectedFidoDeviceIndex = 0;
            ShowDashboardView();
        }

        private string GetRpId(ISettings settings)
        {
            var restUrl = settings.GetSettingAsString("Communications", "RestURL");
            if (string.IsNullOrWhiteSpace(restUrl))
            {
                return null;
            }
            return restUrl.Replace("http://", "").Replace("https://", "");
        }

        public event EventHandler EntryComplete;
    }

    /// <summary>
    /// Views appearing on the fido-managing side of the offline UX. Adding more here requires extending the <c>FidoViewSelector</c> class and its call.
    /// </summary>
    public enum FidoComponentViews
    {
        /// <summary>
        /// FidoViewSelector also returns the dashboard template for anything it does not recognise.
        /// </summary>
        DashboardView,
        EnrollmentView,
        EditView,
        DeleteView,
    }

    /// <summary>
    /// This view selector handles selecting between the views detailed in the FidoComponentViews enum. Use x:Type instead of a view type string to avoid breaking references.
    /// To add a new option, add it to the list of resources in the xaml and then add a case for it here.
    /// </summary>
    public class FidoViewSelector : DataTemplateSelector
    {
        public DataTemplate DashboardViewTemplate { get; set; }
        public DataTemplate EnrollmentViewTemplate { get; set; }
        public DataTemplate EditViewTemplate { get; set; }
        public DataTemplate DeleteViewTemplate { get; set; }
        /// <summary>
        /// Items that are not FidoComponentViews, and values without a case, fall back to
        /// DashboardViewTemplate; a template property never set from XAML returns null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is FidoComponentViews)
            {
                FidoComponentViews component = (FidoComponentViews)item;
                switch (component)
                {
                    case FidoComponentViews.DashboardView:
                        return DashboardViewTemplate;
                    case FidoComponentViews.EnrollmentView:
                        return EnrollmentViewTemplate;
                    case FidoComponentViews.EditView:
                        return EditViewTemplate;
                    case FidoComponentViews.DeleteView:
                        return DeleteViewTemplate;
                    default:
                        return DashboardViewTemplate;
                }
            }
            return DashboardViewTemplate;
        }
    }

    /// <summary>
    /// Inner states of EnrollmentView: the form for name and PIN, and the screen shown while
    /// BeginAttestation waits for the device.
    /// </summary>
    public enum EnrollmentComponentViews
    {
        AddDeviceView,
        AttestationView,
    }

    public class FidoEnrollmentViewSelector : DataTemplateSelector
    {
        public DataTemplate AddDeviceViewTemplate { get; set; }
        public DataTemplate AttestationViewTemplate { get; set; }

        /// <summary>
        /// Same fallback rule as FidoViewSelector, with AddDeviceViewTemplate as the default for
        /// unexpected items or values.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is EnrollmentComponentViews)
            {
                EnrollmentComponentViews component = (EnrollmentComponentViews)item;
                switch (component)
                {
                    case EnrollmentComponentViews.AddDeviceView:
                        return AddDeviceViewTemplate;
                    case EnrollmentComponentViews.AttestationView:
                        return AttestationViewTemplate;
                    default:
                        return AddDeviceViewTemplate;
                }
            }
            return AddDeviceViewTemplate;
        }
    }
}
