/*
 * Shows a password prompt and closes with OK when the password is accepted. When a connection is
 * flagged, the password API decides; offline, acceptance depends on finding a stored login name
 * for the local username. Submit or Enter runs DoPasswordAuthentication, which copies the text
 * and, on a pool task, protects it with a shared static crypto object. It stores the protected
 * bytes in the user's session account and reads them back through GetDecryptedInput for both
 * Utilities.LOCAL_PWD and the API call. A BackgroundWorker polls the task's flag and applies the
 * result on the form's thread, and the offline path also rewrites Utilities.LOCAL_USERNAME for
 * non-local accounts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZALNERO.Interfaces;
using ZALNERO.Auth.Password;
using ZALNERO.RapidIdentityAPI;
using CryptoStream = System.Security.Cryptography.CryptoStream;

namespace ZALNERO.Auth.CredUI.CP
{
    public class PasswordPlugin : CredUIFormBase
    {

        private readonly IUser _user;


        private readonly IPasswordAPI _API;
        private readonly ISettings _clientConfig;


        private Label label;
        private TextBox passwordTextBox;
        private Label errorMessage;
        private CredButton submitButton;
        private CredButton cancelButton;
        private Spinner spinner;
        private string input;
        /// <summary>
        /// Protected form of the last entered password, set by credCrypt.Protect; null until the
        /// first attempt runs.
        /// </summary>
        private byte[] encryptedInput;
        private readonly string labelText = "Password";

        public PasswordPlugin(IUser user,IPasswordAPI API,ISettings clientConfig)
        {
            _user = user;
            
            _API = API;
            _clientConfig = clientConfig;
            AddFieldsToForm();
        }

        private void AddFieldsToForm()
        {
            AddLabel();
            AddTextField();
            AddErrorMessageLabel();
            AddSubmitButton();
            AddCancelButton();
        }
        private void AddLabel()
        {
            label = CredControlFactory.GetLabel(labelText,20);
            Controls.Add(label);
        }

        private void AddTextField()
        {
            passwordTextBox = CredControlFactory.GetTextBox(40,true);
            passwordTextBox.TextChanged += OnPasswordChanged;
            passwordTextBox.KeyUp += OnTextBoxEnterPress;
            Controls.Add(passwordTextBox);
        }
        private void AddErrorMessageLabel()
        {
            errorMessage = CredControlFactory.GetLabel("",65);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        private void AddSubmitButton()
        {
            submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT,CredButtonType.Default,0);
            submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
            // Starts disabled; OnPasswordChanged hands the enabled state to the shared utility on
            // each edit.
            submitButton.Enabled = false;
            submitButton.Click += OnSubmitButtonClick;
            Controls.Add(submitButton);
        }

        private void AddCancelButton()
        {
            cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel,0);
            cancelButton.Click += OnCancelButtonClick;
            Controls.Add(cancelButton);
        }


        private void OnPasswordChanged(object sender, EventArgs e)
        {
            CredControlUtility.OnValidTextChangeEnableButton(passwordTextBox,submitButton);
        }

        private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            // Blank text returns before the key test, so Enter never submits an empty password.
            if (string.IsNullOrWhiteSpace(passwordTextBox.Text))
                return;
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                DoPasswordAuthentication();
            }
        }

        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            DoPasswordAuthentication();
        }

        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void DoPasswordAuthentication()
        {
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            // Snapshot of the text that the task protects; later edits to the box do not affect
            // this attempt.
            input = passwordTextBox.Text;
            errorMessage.Text = "";
            // closure variable
            bool passwordValidated = false;

            bool operationComplete = false;
            Task.Run(async () =>
            {
                // Protect must run first: the stored setting, LOCAL_PWD and the API call all use
                // encryptedInput through GetDecryptedInput, and any exception in these steps ends
                // the attempt as a rejection.
                try
                {
                    // encrypt password

                    credCrypt.Protect(Encoding.Default.GetBytes(input),out encryptedInput);
                    // The protected bytes are stored under "useridentity" and "password" before
                    // the password is checked, so they are written even for an attempt that is
                    // then rejected.
                    _user.SessionAccount.SetSettingAsBytes("useridentity","password",encryptedInput);
                    // LOCAL_PWD gets the plain text recovered from encryptedInput, so it matches
                    // what was just stored.
                    Utilities.LOCAL_PWD = GetDecryptedInput();

                    // With a connection the API decides; otherwise the result is settled locally
                    // by the stored-name lookup below.
                    if (Utilities.ISConnection)
                    {
                        passwordValidated = _API.VerifyUser(_user, GetDecryptedInput(), _clientConfig);
                    }
                    else
                    {
                        var username = Utilities.LOCAL_USERNAME;
                        var isLocalAccount = Utilities.IS_LOCALACCOUNT;

                        try
                        {
                            // The lookup runs before the username rewrite; its result both builds
                            // the domain name and decides the outcome at the empty check.
                            var dbusername = RapidIdentityAPI.Database.Database.FindLoginUsernameFor(Utilities.LOCAL_USERNAME);
                            
                            if(isLocalAccount)
                            {
                                 // For a local account the name keeps only letters, digits and
                                 // underscores and is then cut to 19 characters:
                                 // "first.lastname_longaccount" becomes
                                 // "firstlastname_longaccount" (25 characters) and then
                                 // "firstlastname_longa".
                                 username = Regex.Replace(username,"[^a-zA-Z0-9_]+","");
                                 username = username.Substring(0,Math.Min(19,username.Length));
                                 username = Path.GetInvalidFileNameChars().Aggregate(username,(current,c) => current.Replace(c,'-'));
                            }else{
                                var defaultDomain = Utilities.DEFAULT_DOMAIN;
                                if (!string.IsNullOrEmpty(defaultDomain) && !username.Contains(defaultDomain))
                                    username = dbusername + "@" + defaultDomain;
                                // LOCAL_USERNAME is written before the empty-name check, so it
                                // changes even when the attempt is then rejected.
                                Utilities.LOCAL_USERNAME = username; 
                            }
                          
                            

                            // Offline acceptance rests only on the lookup returning a non-empty
                            // name; return leaves the task, and the outer finally still sets
                            // operationComplete.
                            if (string.IsNullOrEmpty(dbusername))
                            {
                                passwordValidated = false;
                                return;
                            }

                            // Set only when a stored login name was found.
                            Utilities.DISCONNECTED_ACCOUNT_USERNAME = dbusername;
                            passwordValidated = true;
                        }
                        catch (Exception ex)
                        {
                            // A failing lookup or rename counts as a rejection; the outer catch
                            // does the same for errors while protecting, storing or calling the
                            // API.
                            passwordValidated = false;
                        }

                    }
                }
                catch (Exception e)
                {
                    passwordValidated = false;
                }
                finally
                {
                    operationComplete = true;
                }
            });
            // The worker polls the task's flag once a second and applies the result on the form's
            // thread, which raises RunWorkerCompleted.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, workerEvent) =>
            {
                while (!operationComplete)
                    Thread.Sleep(1000);
            };
            bw.RunWorkerCompleted += (s, workerEvent) =>
            {
                spinner.Close();
                if (passwordValidated)
                {

                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Clearing the box raises TextChanged, so the submit button state is refreshed
                    // for the empty text.
                    passwordTextBox.Text = "";
                    errorMessage.Text = "Invalid password entered. Please try again.";
                }
            };
            bw.RunWorkerAsync();

        }

        private bool IsValidEmail(string email)
        {
            var regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            return regex.IsMatch(email);
        }
        
        // get methods
        private static IFactory factory = new RapidIdentityAPI.Factory();
        /// <summary>
        /// Static initializers run in textual order, so factory, which this initializer reads, must
        /// stay declared above it; one crypto object is shared by all instances.
        /// </summary>
        private static ICrypto credCrypt = factory.NewDefaultCrypto();

        /// <summary>
        /// Returns the protected bytes from the last attempt, or null before any attempt.
        /// </summary>
        public byte[] GetEncryptedInput()
        {
          
             return encryptedInput;
        }
        public string GetDecryptedInput()
        {
            // A null or empty result yields "" instead of decoding; otherwise the bytes are
            // decoded with the same Encoding.Default used when they were protected.
            credCrypt.UnProtect(encryptedInput,out var bytes);
            if (bytes == null || bytes.Length == 0)
                return "";
            return Encoding.Default.GetString(bytes);
        }




    }
}
