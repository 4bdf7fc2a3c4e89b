/*
 * Handles the password dialog's OK button: it checks the entered password and records an
 * authentication result on the shared view model, usually ending the step through OnOKButtonClick.
 * In a change-password session it only checks the entry against the stored old local password.
 * Otherwise, when connected, a background task verifies the password while the UI thread polls the
 * waitingForServer flag. When disconnected, any present, enabled and unlocked user is accepted.
 * After a successful connected check, expiry rules may show warnings or start the forgot-password
 * flow through HandleRIPasswordExpire and PromptUserChangePassword.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Password.CP
{
    class OKCommand : ICommand
    {
        /// <summary>
        /// Shared state: this command and its background verification task both read and write the
        /// view model's waitingForServer flag, Password, User and AuthenticationResult.
        /// </summary>
        PasswordViewModel _uvm;
        public OKCommand(PasswordViewModel uvm)
        {
            this._uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // OK stays disabled while Password is null or empty, so any typed character enables
            // it.
            return (_uvm.Password != null && _uvm.Password.Length > 0);
        }

        private async Task WaitForServerAsync()
        {
            // Polls every 100 ms and pumps UI messages through DoEvents to keep the dialog
            // responsive. The loop ends only when the background task clears waitingForServer in
            // its finally block.
            while (_uvm.waitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; its outcome shows only in the view
        /// model's AuthenticationResult and the callbacks it triggers.
        /// </summary>
        public async void Execute(object parameter)
        {
            var factory = new RapidIdentityAPI.Factory(_uvm.PluginSettings);
            var log = factory.NewLogInstance();

            bool VerificationResult = false;

            if (Utilities.IS_SESSION_CHANGE_PASSWORD)
            {
                if(Utilities.IS_LOCALACCOUNT)
                {
                    // The ordinal comparison is case-sensitive and independent of culture, so
                    // "Secret" and "secret" count as different.
                    if(!string.Equals(Utilities.LOCAL_PWD_OLD, _uvm.Password, StringComparison.Ordinal))
                    {
                        // warn that Current Password is invalid

                        log.Debug("Password Execute: in change password session: the current password you have entered is incorrect. ");

                        System.Windows.MessageBox.Show("The current password you have entered is incorrect");

                        // On a mismatch the field is cleared and the prompt restored, but
                        // OnOKButtonClick is not called, so the dialog stays open for another try.
                        _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                        VerificationResult = false;
                        _uvm.Password = string.Empty;
                        _uvm.IsHelpTextVisiible = true;
                        _uvm.PasswordTextboxContent = "Enter Current Password";

                    }
                    else
                    {
                        VerificationResult = true;
                    }
                }
                else
                {
                    // Accounts that are not local are not checked here, so any non-empty entry
                    // passes as the current password.
                    VerificationResult = true;
                }


                if (VerificationResult == true)
                {
                    log.Debug("Password Execute: in change password session execute");
                    // The accepted entry becomes the stored old local password for the rest of the
                    // session.
                    Utilities.LOCAL_PWD_OLD = _uvm.Password;
                    
                    _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    _uvm.OnOKButtonClick();

                }


            }
            else
            {
                // Without user data there is nothing to verify, so the step fails and closes at
                // once with no server call.
                if(_uvm.User == null)
                {
                    log.Debug("Password Execute: No User data available");
                    _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                    _uvm.OnOKButtonClick();
                    return;
                }

                // Set before branching so WaitForServerAsync waits for the task; the disconnected
                // branch clears the flag itself.
                _uvm.waitingForServer = true;

                if (Utilities.ISConnection)
                {

                    IRapidIdentityAPI RapidIdentityAPI = factory.NewServerInstance();

                    RapidIdentityAPI.Initialize(_uvm.PluginSettings);

                    // The as cast yields null when the returned object is not an IPasswordAPI;
                    // VerifyUser then throws inside the task's try and counts as a failed check.
                    IPasswordAPI API = RapidIdentityAPI.GetPasswordAPI() as IPasswordAPI;

                    // The task writes VerificationResult through the captured local. The UI thread
                    // reads that value only after the finally block clears waitingForServer.
                    _ = Task.Run(async () =>
                    {
                        _uvm.waitingForServer = true;
                        try
                        {
                            VerificationResult = API.VerifyUser(_uvm.User, _uvm.Password, _uvm.PluginSettings);
                            await Task.Delay(TimeSpan.FromMilliseconds(10));
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the server call is treated as a wrong password
                            // (Failed), not as an Error result.
                            log.Error(string.Format("Password Execute: verification failed: {0}", ex.Message));
                            VerificationResult = false;
                        }
                        finally
                        {
                            _uvm.waitingForServer = false;
                        }
                    });

                    await WaitForServerAsync();

                    if (VerificationResult)
                    {
                        // When there is neither a domain connection nor a local account, the
                        // outcome is settled here with no chance to change the password; otherwise
                        // HandleRIPasswordExpire decides.
                        if (!Utilities.IS_DOMAIN_CONNECTED && !Utilities.IS_LOCALACCOUNT)
                        {
                            if (_uvm.User.ExpirationWarningDays != 0)
                            {
                                _ = MessageBox.Show(string.Format("Your password is going to expire in {0} day(s)", _uvm.User.ExpirationWarningDays));
                            }
                            // Because && binds tighter than ||, this fails when a change is
                            // required and either warnings are on with 0 days left or warnings are
                            // off. For example, with a change required, warnings on and 3 days
                            // left, the 3-day warning shows and the step succeeds.
                            if (_uvm.User.IsPasswordChange == true && _uvm.User.IsExpirationWarningEnabled && _uvm.User.ExpirationWarningDays == 0 || _uvm.User.IsPasswordChange == true && !_uvm.User.IsExpirationWarningEnabled)
                            {
                                _ = MessageBox.Show("Password expired. Connect to domain or update on RI Portal.");
                                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                                _uvm.OnOKButtonClick();
                            }
                            else
                            {
                                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                                _uvm.OnOKButtonClick();
                            }
                        }
                        else
                        {
                            HandleRIPasswordExpire(API);
                        }
                    }
                    else
                    {
                        // On failure the dialog is not closed; the password is cleared so the user
                        // can retry.
                        _uvm.Password = string.Empty;

                        // While a process named Narrator is running, the message goes to a
                        // top-most modal box owned by a hidden form so it takes focus; otherwise
                        // it appears inline through UserMessage.
                        var processes = System.Diagnostics.Process.GetProcessesByName("Narrator");
                        if (processes.Length > 0)
                        {
                            var oTopMostForm = new System.Windows.Forms.Form
                            {
                                // Picked one special property to display a popup window above the caller form.
                                TopMost = true
                            };

                            // Make sure the MessageBox will appear for you to focus on.
                            oTopMostForm.Focus();
                            oTopMostForm.Activate();

                            System.Windows.Forms.MessageBox.Show(oTopMostForm, PasswordViewModelBase.INVALID_PASSWORD);
                        }
                        else
                        {
                            _uvm.UserMessage = PasswordViewModelBase.INVALID_PASSWORD;
                        }
                        _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;

                    }

                }
                else
                {
                    log.Error(string.Format("Password Execute:Disconnected mode,Username count {0}", _uvm.User.Usernames.Count()));
                    // In disconnected mode the password itself is never compared; only the cached
                    // user's ID, disabled and locked state decide.
                    if (String.IsNullOrWhiteSpace(_uvm.User.UserID) || _uvm.User.IsDisabled || _uvm.User.IsLocked)
                    {
                        log.Debug("Password Execute: Disconnected mode, user is locked or disabled or invalid");
                        _uvm.Password = string.Empty;

                        _uvm.waitingForServer = false;
                        _uvm.UserMessage = PasswordViewModelBase.INVALID_PASSWORD;
                        _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                    }
                    else
                    {
                        // The entry is stored as the local password without being checked against
                        // anything.
                        Utilities.LOCAL_PWD = _uvm.Password;
                       
                        _uvm.waitingForServer = false;

                        VerificationResult = true;
                        _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                        _uvm.OnOKButtonClick();
                    }
                }
            }
            
        }

        public void HandleRIPasswordExpire(IPasswordAPI API)
        {
            MessageBoxResult messageBoxResult = MessageBoxResult.No;
 
            if (_uvm.User.IsExpirationWarningEnabled)
            {
                // Keeps waitingForServer true while the question is on screen.
                _uvm.waitingForServer = true;
                messageBoxResult = MessageBox.Show(string.Format("Your password is going to expire in {0} day(s). Would you like to update your password now?", _uvm.User.ExpirationWarningDays), "Change Password Now?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            }
            // The change flow starts when a change is required and warnings are off, or when
            // warnings are on and the user answers Yes. With warnings on and a No answer, the step
            // succeeds even if IsPasswordChange is true.
            if (_uvm.User.IsPasswordChange == true && !_uvm.User.IsExpirationWarningEnabled || (_uvm.User.IsExpirationWarningEnabled && messageBoxResult == MessageBoxResult.Yes))
            {
                // Recover is called with the entered password before the forgot-password flow
                // opens.
                API.Recover(_uvm.User, _uvm.PluginSettings, _uvm.Password);
                PromptUserChangePassword();
            }
            else
            {
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                _uvm.OnOKButtonClick();
            }
        }


        private bool IsValidEmail(string email)
        {
            var regex = new System.Text.RegularExpressions.Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            return regex.IsMatch(email);
        }

        private void PromptUserChangePassword()
        {
            // Marks the session as a policy-driven recovery; the mark is cleared below once the
            // flow reports that the password was updated or the change was cancelled.
            _uvm.User.SessionAccount.SetSettingAsBool("useridentity", "ispasswordpolicyrecover", true);
            _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
            this._uvm.waitingForServer = false;
            // The isupdated and iscancel settings are read straight after this call, so their
            // values at that moment decide the outcome.
            _uvm.OnForgotButtonClick();


            bool isUpdated = _uvm.User.SessionAccount.GetSettingAsBool("useridentity", "isupdated");
            bool isCancel = _uvm.User.SessionAccount.GetSettingAsBool("useridentity", "iscancel");




            // If either flag is set, the result falls back to Failed and the fields are cleared so
            // the user signs in again. If neither is set, the Succeeded result above stands and
            // the recovery mark stays set.
            if (isUpdated || isCancel)
            {
                if (isUpdated)
                {
                    // Only a completed update clears the change-required flag; after a cancel it
                    // stays set.
                    _uvm.User.IsPasswordChange = false;
                }
                _uvm.User.SessionAccount.SetSettingAsBool("useridentity", "ispasswordpolicyrecover", false);
                _uvm.UserMessage = string.Empty;
                _uvm.Password = string.Empty;
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }
        }

        public void ChangeCanExecute()
        {
            // The view model's OnButtonStateChange calls this so bound controls query CanExecute
            // again.
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
