/*
 * Collects a one-time email code, lets the user ask for the code to be sent again, and closes with
 * OK only when the email API accepts the entered code. The constructor builds every control up
 * front. Typing hands the submit button's enabled state to a shared utility, and Enter or Submit
 * both lead to DoEmailVerification. Each slow API call runs on a thread-pool task that sets a
 * local completion flag. A BackgroundWorker polls that flag once a second, and its completion
 * handler, raised back on the form's thread, updates the labels and closes the spinner.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZALNERO.Auth.Email;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.CredUI.CP
{
    public class EmailPlugin : CredUIFormBase
    {
        private const string LABEL_TEXT = "Enter Email Authentication Code";
        private const string BASIC_USER_MESSAGE_TEXT = "A one-time code has been sent to the email address associated with your account.";
        /// <summary>
        /// Shown in errorMessage, with userMessage cleared, when SendEmail returns false or throws.
        /// </summary>
        private const string SERVICE_NOT_AVAILABLE_ERROR_TEXT = "Unable to send OTP code.Server may be unavailable.";


        private readonly IUser _user;
        private readonly IEmailAPI _API;
        private readonly ISettings _clientConfig;


        private Label label;
        private TextBox emailTextBox;
        private Label userMessage;
        private Label errorMessage;
        private CredButton resendEmailButton;
        private CredButton submitButton;
        private CredButton cancelButton;
        private Spinner spinner;
        /// <summary>
        /// Starts empty so GetInput returns "" until a verification has copied the text box into
        /// it.
        /// </summary>
        private string input = "";

        public EmailPlugin(IUser user,IEmailAPI API, ISettings clientConfig)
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
            AddUserMessageLabel();
            AddErrorMessageLabel();
            AddResendEmailButton();
            AddSubmitButton();
            AddCancelButton();
        }

        private void AddLabel()
        {
            label = CredControlFactory.GetLabel(LABEL_TEXT, 20);
            Controls.Add(label);
        }

        private void AddTextField()
        {
            emailTextBox = CredControlFactory.GetTextBox(40,false);
            emailTextBox.TextChanged += OnEmailTextChanged;
            emailTextBox.KeyUp += OnTextBoxEnterPress;
            Controls.Add(emailTextBox);
        }

        private void AddUserMessageLabel()
        {
            userMessage = CredControlFactory.GetLabel(BASIC_USER_MESSAGE_TEXT,65);
            Controls.Add(userMessage);
        }

        private void AddErrorMessageLabel()
        {
            errorMessage = CredControlFactory.GetLabel("",85);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        private void AddResendEmailButton()
        {
            resendEmailButton = CredControlFactory.GetButton("Resend Email",CredButtonType.Default,0);
            resendEmailButton.Top = 130;
            resendEmailButton.Click += OnResendEmailButtonClick;
            Controls.Add(resendEmailButton);
        }
        private void AddSubmitButton()
        {
            submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT,CredButtonType.Default,0);
            // Submit starts disabled with the disabled colour; OnEmailTextChanged is the only
            // handler here that changes it, through the shared utility.
            submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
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

        private void OnEmailTextChanged(object sender, EventArgs e)
        {
            CredControlUtility.OnValidTextChangeEnableButton(emailTextBox,submitButton);
        }

        private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            // The blank check runs before the key test, so with an empty or whitespace-only box
            // every key, Enter included, is ignored and no empty code reaches the API.
            if (string.IsNullOrWhiteSpace(emailTextBox.Text))
                return;
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                DoEmailVerification();
            }
        }

        private void OnResendEmailButtonClick(object sender,EventArgs e)
        {
            // Each click creates a new spinner in the shared field; the completion handler closes
            // whichever spinner the field holds at the moment it runs.
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            // Both flags are captured by the task, which writes them, and by the worker lambdas,
            // which read them once the task has finished.
            bool operationComplete = false;
            bool isEmailSent = false;
            Task.Run(async () =>
            {
                try
                {
                     // There is no catch here: if SendEmail throws, finally still sets
                     // operationComplete, isEmailSent stays false and the service error is shown.
                     isEmailSent = _API.SendEmail(_user,_clientConfig);
                }
                finally
                {
                    operationComplete = true;
                }
            });
            BackgroundWorker bw = new BackgroundWorker();
            // DoWork runs off the form thread and only waits, checking once a second, so the
            // result is applied up to a second after the task ends.
            bw.DoWork += (s, workerEvent) =>
            {
                while (!operationComplete)
                    Thread.Sleep(1000);
            };
            // RunWorkerCompleted is raised on the thread that called RunWorkerAsync, the form's
            // thread here, so the labels can be changed directly.
            bw.RunWorkerCompleted += (s, workerEvent) =>
            {
                if (!isEmailSent)
                {
                    userMessage.Text = "";
                    errorMessage.Text = SERVICE_NOT_AVAILABLE_ERROR_TEXT;
                }
                else
                {
                    userMessage.Text = BASIC_USER_MESSAGE_TEXT;
                    errorMessage.Text = "";

                }

                spinner.Close();
            };
            bw.RunWorkerAsync();
        }

        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            DoEmailVerification();
        }

        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void DoEmailVerification()
        {
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();
            // The text is copied before the task starts, so GetInput returns this snapshot even if
            // the box is edited during the call.
            input = emailTextBox.Text;
            errorMessage.Text = "";
            // closure variable

            bool emailValidated = false;

            bool operationComplete = false;
            Task.Run(async () =>
            {
                try
                {
                    // Any exception from VerifyUser counts as a rejected code.
                    emailValidated = _API.VerifyUser(_user,GetInput(),_clientConfig);
                }
                catch (Exception )
                {
                    emailValidated = false;
                }
                finally
                {
                    operationComplete = true;
                }
            });
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, workerEvent) =>
            {
                while (!operationComplete)
                    Thread.Sleep(1000);
            };
            bw.RunWorkerCompleted += (s, workerEvent) =>
            {
                spinner.Close();
                if (emailValidated)
                {
                    // DialogResult is set before Close so the code that showed the dialog sees OK.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Clearing the box raises TextChanged, so the utility re-evaluates the submit
                    // button for the now empty text.
                    emailTextBox.Text = "";
                    errorMessage.Text = "Invalid Email authentication code entered. Please try again.";
                }
            };
            bw.RunWorkerAsync();          
        }

        public string GetInput()
        {
            // Guards against a null input so callers always get a string.
            return input ?? "";
        }
    }

}
