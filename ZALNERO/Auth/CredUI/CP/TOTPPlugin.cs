using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.ComponentModel;
using ZALNERO.Interfaces;
using ZALNERO.Auth.OTP;
using ZALNERO.RapidIdentityAPI;
using System.Threading;

namespace ZALNERO.Auth.CredUI.CP
{

    public class TOTPPlugin : CredUIFormBase
    {
        #region User Interface Components
        /// <summary>
        /// The default caption. The single-argument constructor replaces it, which a readonly field
        /// allows only inside a constructor.
        /// </summary>
        private readonly string labelText = "TOTP";

        private Label label;
        private TextBox passcodeTextBox;
        private Label errorMessage;
        private CredButton submitButton;
        private CredButton cancelButton;
        private Spinner spinner;
        #endregion

        #region Variables
        private readonly IUser _user;
        private readonly IOTPAPI _API;
        private readonly ISettings _clientConfig;
        private string input;
        private bool basicInputMode;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for TOTP authentication against the server, or offline against the enrolled seed.
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="API">The totp API</param>
        /// <param name="clientConfig">Client configuration</param>
        public TOTPPlugin(IUser user, IOTPAPI API, ISettings clientConfig)
        {
            _user = user;
            _API = API;
            _clientConfig = clientConfig;
            basicInputMode = false;
            AddFieldsToForm();
        }

        /// <summary>
        /// Basic input mode has no user, API or settings. It only collects text for the caller
        /// through GetInput and never contacts the server.
        /// </summary>
        public TOTPPlugin(string labelText)
        {
            // Must be assigned before AddFieldsToForm, which reads labelText for the label.
            this.labelText = labelText; // Override the default label string
            // Set before any control is built, so DoTOTPAuthentication takes the early return and
            // never touches the null _API.
            basicInputMode = true;
            AddFieldsToForm();
        }

        /// <summary>
        /// Calls all the methods needed to create the UI the user will use to authenticate using TOTP.
        /// </summary>
        private void AddFieldsToForm()
        {
            AddLabel();
            AddTextField();
            AddErrorMessageLabel();
            AddSubmitButton();
            AddCancelButton();
        }

        /// <summary>
        /// Creates the label located right above the text field to let the user know what the text field is used for.
        /// </summary>
        private void AddLabel()
        {
            label = CredControlFactory.GetLabel(labelText, 20);
            Controls.Add(label);
        }

        /// <summary>
        /// Creates the field where the user will enter their TOTP passcode.
        /// </summary>
        private void AddTextField()
        {

            passcodeTextBox = CredControlFactory.GetTextBox(40, false);
            passcodeTextBox.TextChanged += OnPasscodeTextChanged;
            passcodeTextBox.KeyUp += OnTextBoxEnterPress; // fires after the user presses the "enter" key.
            Controls.Add(passcodeTextBox);
        }

        /// <summary>
        /// Creates the panel that recieves the message telling the user if the authentication failed or anything else
        /// </summary>
        private void AddErrorMessageLabel()
        {
            errorMessage = CredControlFactory.GetLabel("", 65);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        /// <summary>
        /// Creates the button the user will press to submit their TOTP password.
        /// </summary>
        private void AddSubmitButton()
        {
            submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT);
            submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
            submitButton.Enabled = false;
            submitButton.Click += OnSubmitButtonClick;
            Controls.Add(submitButton);
        }

        /// <summary>
        /// Creates the button the user will press to cancel the authentication process.
        /// </summary>
        private void AddCancelButton()
        {
            cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel);
            cancelButton.Click += OnCancelButtonClick;
            Controls.Add(cancelButton);
        }
        #endregion

        #region User Interface Event Handlers

        /// <summary>
        /// This method runs every time the user changes the passcode text field, if that passcode text field has
        /// content in it it will change cause the submit button to change configuration, allowing the user to
        /// click on it. This calls a helper method that contains this logic.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPasscodeTextChanged(object sender, EventArgs e)
        {
            CredControlUtility.OnValidTextChangeEnableButton(passcodeTextBox, submitButton);
        }

        /// <summary>
        /// When the user presses enter inside passcode field the authentication starts.
        /// </summary>
        private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(passcodeTextBox.Text))
            {//prevent the user from trying to authenticate if the passcode field is empty.
                return;
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true; // Disables the Windows sound when we press enter.
                DoTOTPAuthentication();
            }
        }

        /// <summary>
        /// This method takes care of the submit button press, it will do the authentication and
        /// determine if it was successful or if it failed.
        /// </summary>
        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            DoTOTPAuthentication();
        }

        /// <summary>
        /// This method will close the form if the user clicks on the cancel button.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Logic Methods
        /// <summary>
        /// Either closes the form and returns the user passcode (basic input mode) OR
        /// Calls the authentication methods, while displaying the loading spinner to the user while the form is loading
        /// and after the authentication has completed.
        /// </summary>
        private void DoTOTPAuthentication()
        {
            // In basic mode the text is returned untouched through GetInput, with no check against
            // the server.
            if (basicInputMode)
            {
                input = passcodeTextBox.Text;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            errorMessage.Text = "";
            // Captured before the task starts. A later submit overwrites it while a previous check
            // may still be reading it.
            input = passcodeTextBox.Text;
            bool totpValidated = false;
            bool operationComplete = false; // We use this bool to sync the main thread (this) with the background process.
            Task.Run(async () => //makes the operation run in the background
            {
                try
                {
                    if (Utilities.ISConnection)
                    {
                        totpValidated = _API.VerifyUser(_user, input, _clientConfig);
                    }
                    else
                    {
                        totpValidated = await OTPViewModelBase.VerifyOfflineOTP(_user, input, _clientConfig);
                    }
                }
                catch (Exception) //we need to catch when the server returns a failure
                {
                    totpValidated = false;
                }
                finally
                {
                    operationComplete = true;
                }
            });

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(
                delegate (object s, DoWorkEventArgs workerEvent)
                {
                    while (!operationComplete)
                    {
                        Thread.Sleep(1000);
                    }
                });

            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                delegate (object s, RunWorkerCompletedEventArgs workerEvent)
                {
                    spinner.Close();
                    //This event handler is the "join" or "suspend" part of the system, the main or UI thread will wait for it to run.
                    if (totpValidated)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        passcodeTextBox.Text = "";
                        errorMessage.Text = "Authentication Failed";

                    }
                });
            backgroundWorker.RunWorkerAsync();//start checking to see state, if process stops resume thread.
        }

        /// <summary>
        /// Returns the user input as string
        /// </summary>
        /// <returns>the user input. This is their TOTP passcode</returns>
        public string GetInput()
        {
            // Null until a submission happens, so a cancelled dialog yields null.
            return input;
        }

        #endregion
    }
}
