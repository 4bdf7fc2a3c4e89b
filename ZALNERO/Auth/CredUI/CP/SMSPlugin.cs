using System;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.ComponentModel;
using ZALNERO.Interfaces;
using ZALNERO.Auth.SMS;
using System.Threading;

namespace ZALNERO.Auth.CredUI.CP
{
    public class SMSPlugin : CredUIFormBase
    {
        #region User Interface Components
        /// <summary>
        /// Shown as fixed text above the code field.
        /// </summary>
        private const string labelText = "Enter SMS Authentication Code";

        private Label label;
        private TextBox smsTextBox;
        private Label userMessage;
        private Label errorMessage;
        private CredButton resendSMSButton;
        private CredButton submitButton;
        private CredButton cancelButton;
        private Spinner spinner;
        #endregion

        #region Variables
        private readonly IUser _user;
        private readonly ISMSAPI _API;
        private readonly ISettings _clientConfig;
        private string input = "";
        #endregion

        #region Constructor

        public SMSPlugin(IUser user, ISMSAPI API, ISettings clientConfig)
        {
            _user = user;
            _API = API;
            _clientConfig = clientConfig;
            AddFieldsToForm();
        }

        /// <summary>
        /// Calls all the methods needed to create the UI the user will use to authenticate using sms.
        /// </summary>
        private void AddFieldsToForm()
        {
            AddLabel();
            AddTextField();
            AddUserMessageLabel();
            AddErrorMessageLabel();
            AddResendSMSButton();
            AddSubmitButton();
            AddCancelButton();
        }

        /// <summary>
        /// Creates the label located right above the text field to let the user know what the text field is used for.
        /// this label is hard coded to say "Enter SMS Authentication Code".
        /// </summary>
        private void AddLabel()
        {
            // The controls are laid out in a fixed stack: label at 20, text box at 40, sent-to
            // message at 65, error at 85, resend button at 130.
            label = CredControlFactory.GetLabel(labelText, 20);
            Controls.Add(label);
        }

        /// <summary>
        /// Creates the field where the user will enter his SMS code.
        /// </summary>
        private void AddTextField()
        {
            smsTextBox = CredControlFactory.GetTextBox(40, false);
            smsTextBox.TextChanged += OnSMSTextChanged;
            // KeyUp is used so that e.KeyCode reflects the key that was just released.
            smsTextBox.KeyUp += OnTextBoxEnterPress; // fires after the user presses the "enter" key.
            Controls.Add(smsTextBox);
        }

        /// <summary>
        /// Creates the message to let the user know what's going on with the authentication process.
        /// </summary>
        private void AddUserMessageLabel()
        {
            // The number is read once, when the dialog is built, and is not refreshed after a
            // resend.
            string userMsg = "A code has been sent to " + GetPartiallyHiddenMobileNumber();
            userMessage = CredControlFactory.GetLabel(userMsg, 65);
            Controls.Add(userMessage);
        }

        /// <summary>
        /// Creates the panel that recieves the message telling the user if the authentication failed or anything else
        /// </summary>
        private void AddErrorMessageLabel()
        {
            errorMessage = CredControlFactory.GetLabel("", 85);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        /// <summary>
        /// Creates the button the user will press to resend the SMS code to his phone.
        /// </summary>
        private void AddResendSMSButton()
        {
            resendSMSButton = CredControlFactory.GetButton("Resend SMS");
            resendSMSButton.Top = 130;
            resendSMSButton.Click += OnResendSMSButtonClick;
            Controls.Add(resendSMSButton);
        }

        /// <summary>
        /// Creates the button the user will press to submit the SMS code.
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
        /// This method runs every time the user changes the sms text field, if that sms text field has
        /// content in it it will change cause the submit button to change configuration, allowing the user to 
        /// click on it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSMSTextChanged(object sender, EventArgs e)
        {
            CredControlUtility.OnValidTextChangeEnableButton(smsTextBox, submitButton);
        }

        /// <summary>
        /// When the user presses enter inside the sms field the authentication starts.
        /// </summary>
        private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            // Whitespace-only input never starts a check on Enter, though the submit button's own
            // rule is set in CredControlUtility.
            if (String.IsNullOrWhiteSpace(smsTextBox.Text))
            {//prevent the user from trying to authenticate without a valid sms.
                return;
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                DoSMSVerification();
            }
        }

        /// <summary>
        /// This method will send a sms to the user's phone with a new sms code.
        /// A spinner notifies the user that this process is happening, because
        /// it could take a little bit of time depending on the infrastructure.
        /// </summary>
        private void OnResendSMSButtonClick(object sender, EventArgs e)
        {
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            // Clears any earlier failure message so the user is not shown stale text after a
            // resend.
            errorMessage.Text = "";

            bool operationComplete = false; // We use this bool to sync the main thread (this) with the background process.
            Task.Run(async () => //makes the operation run in the background
            {
                try
                {
                    // There is no catch here, so an exception from SendSMS is left unobserved in
                    // the task. The finally block still releases the polling loop.
                    _API.SendSMS(_user, _clientConfig);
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
                // The bool returned by SendSMS is not kept, so the user gets no message either
                // way.
                spinner.Close();
                //we do not do much here because there is no way to tell if the sms was sent actually.
            });
            backgroundWorker.RunWorkerAsync();//start checking to see state, if process stops resume thread.
        }

        /// <summary>
        /// This method takes care of the submit button press, it will do the authentication and
        /// determine if it was successful or if it failed.
        /// </summary>
        private void OnSubmitButtonClick(object sender, System.EventArgs e)
        {
            DoSMSVerification();
        }

        /// <summary>
        /// This method will close the form if the user clicks on the cancel button.
        /// </summary>
        private void OnCancelButtonClick(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Logic Methods
        private void DoSMSVerification()
        {
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            // The text is copied on the UI thread. The background task reads it through GetInput
            // and never touches the control.
            input = smsTextBox.Text;
            errorMessage.Text = "";
            bool smsValidated = false;
            bool operationComplete = false; // We use this bool to sync the main thread (this) with the background process.
            Task.Run(async () => //makes the operation run in the background
            {
                try
                {
                    // Any exception is treated as a wrong code.
                    smsValidated = _API.VerifyUser(_user, GetInput(), _clientConfig);
                }
                catch (Exception)
                {
                    smsValidated = false;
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
                if (smsValidated)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    smsTextBox.Text = "";
                    // The field is cleared so the next attempt starts from empty, which disables
                    // submit again through TextChanged.
                    errorMessage.Text = "Invalid SMS authentication code entered. Please try again.";
                }
            });
            backgroundWorker.RunWorkerAsync();//start checking to see state, if process stops resume thread.
        }

        /// <summary>
        /// Get a version of the user's phone number where all but the last 4 characters are replaced with a * character.
        /// </summary>
        private string GetPartiallyHiddenMobileNumber()
        {
            // Needs at least 4 characters. A shorter number makes hiddenLength negative and
            // Substring throws, and a null number throws on .Length.
            string fullNumber = _user.MobileNumber;
            // For example, a 10-character number gives 6 asterisks followed by the last 4
            // characters.
            int hiddenLength = fullNumber.Length - 4;
            StringBuilder hiddenPart = new StringBuilder("");
            for (int i = 0; i < hiddenLength; i++)
            {
                hiddenPart.Append("*");
            }
            return hiddenPart.ToString() + fullNumber.Substring(hiddenLength);
        }

        public string GetInput()
        {
            // Never returns null, so VerifyUser always gets a string.
            return input ?? "";
        }
        #endregion
    }
}
