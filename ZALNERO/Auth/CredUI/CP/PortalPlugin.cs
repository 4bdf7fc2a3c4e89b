using ZALNERO.Auth.Portal;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI.CP
{
    /// <summary>
    /// This class realizes the Challenge Response UI.
    /// </summary>
    public class PortalPlugin : CredUIFormBase
    {
        //-------------------------------Constants-------------------------------
        private const int QUESTION_PANEL_POS_TOP = 20;
        /// <summary>
        /// The panel is 120 pixels high while each question takes 60 (20 for the label plus 40 for
        /// the box), so two questions fit and a third turns on AutoScroll.
        /// </summary>
        private const int QUESTION_PANEL_HEIGHT = 120;
        private const int GAP_AFTER_LABEL = 20;
        private const int GAP_AFTER_TEXTBOX = 40;

        //-------------------------------User Interface Components-------------------------------
        private Panel questionPanel;
        private Label errorMessage;
        private List<Label> questionLabelFields = new List<Label>();        //to store the labels, used to display the question before each text box
        private List<TextBox> questionTextBoxFields = new List<TextBox>();  //to store the text box, used to get the input by user
        private CredButton submitButton;
        private CredButton cancelButton;
        private Spinner spinner;

        //-------------------------------Variables-------------------------------
        private readonly List<string> _questions;
        private readonly IUser _user;
        private readonly IPortalAPI _API;
        private readonly ISettings _clientConfig;
        /// <summary>
        /// Holds one protected answer per text box, in the same order as _questions, so
        /// GetDecryptedQuestionsAndAnswers can pair them by index.
        /// </summary>
        private List<byte[]> encryptedAnswers = new List<byte[]>();     //to store answers encrypted, this is to try to keep the answer safe

        /// <summary>
        /// Shared by every instance, so answers protected in one dialog are unprotected by the same
        /// crypto object.
        /// </summary>
        private static IFactory factory = new RapidIdentityAPI.Factory();
        private static ICrypto credCrypt = factory.NewDefaultCrypto();

        #region Constructor

        /// <summary>
        /// Constructor of the portal plugin that builds the UI for the user.
        /// </summary>
        /// <param name="questions">list of questions for the user to answer</param>
        /// <param name="user">the user that is trying to authenticate</param>
        /// <param name="API">The API to use for portal authentication</param>
        /// <param name="clientConfig">the client configuration</param>
        public PortalPlugin(List<string> questions, IUser user, IPortalAPI API, ISettings clientConfig)
        {
            _questions = questions;
            _user = user;
            _API = API;
            _clientConfig = clientConfig;
            AddFieldsToForm();
        }

        /// <summary>
        /// Calls all the methods needed to create the UI the user will use to authenticate using the portal
        /// </summary>
        private void AddFieldsToForm()
        {
            AddQuestionPanel();
            AddErrorMessageLabel();
            AddSubmitButton();
            AddCancelButton();
        }

        /// <summary>
        /// Creates the panel used to hold all the panels and labels used to display the questions and register the user's answer
        /// </summary>
        private void AddQuestionPanel()
        {
            questionPanel = new Panel
            {
                Width = Theme.WINDOW_WIDTH,
                Top = QUESTION_PANEL_POS_TOP,
                Height = QUESTION_PANEL_HEIGHT,
                AutoScroll = true
            };

            // Running vertical offset inside the panel. Each question adds 60, so the third label
            // sits at 120.
            int top = 0;
            // An empty question list leaves no text boxes, so AreAnswersValid returns true but the
            // submit button stays disabled until text changes.
            foreach (string question in _questions)
            {
                //Creates the label and updates the top for the next label
                Label label = CredControlFactory.GetLabel(question ?? "", top);
                questionLabelFields.Add(label);//add the label to the list of labels so we can modify it later if needed
                questionPanel.Controls.Add(label);
                top += GAP_AFTER_LABEL;

                //Creates the TextBox and updates the top for the next label
                TextBox textBox = CredControlFactory.GetTextBox(top, true);
                // Every box raises OnTextChanged, so the submit button is rechecked after any edit
                // to any answer.
                textBox.TextChanged += OnTextChanged;
                questionTextBoxFields.Add(textBox);//add the textBox to the list of textBoxes so we can modify it later if needed
                questionPanel.Controls.Add(textBox);
                top += GAP_AFTER_TEXTBOX;
            }
            if (questionTextBoxFields.Count > 0)
            {
                // Enter in the last answer box submits the answers.
                questionTextBoxFields[questionTextBoxFields.Count - 1].KeyUp += OnLastQuestionTextBoxEnterPress;
            }
            Controls.Add(questionPanel);
        }

        /// <summary>
        /// Creates the panel that recieves the message telling the user if the authentication failed or anything else
        /// </summary>
        private void AddErrorMessageLabel()
        {
            // Placed directly under the question panel, at 20 + 120 = 140.
            errorMessage = CredControlFactory.GetLabel("", QUESTION_PANEL_POS_TOP + QUESTION_PANEL_HEIGHT);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        /// <summary>
        /// Creates the button the user will press to submit the answers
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
        /// Creates the button the user will press to cancel the authentication process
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
        /// Returns true if all Question Text Boxes have at least 1 character.
        /// </summary>
        private bool AreAnswersValid()
        {
            // All boxes are checked, with no early exit. A single empty box makes the whole result
            // false.
            bool isValid = true;
            foreach (TextBox textBox in questionTextBoxFields)
            {
                // Only empty text fails. Whitespace counts as an answer here, unlike the
                // whitespace check in the SMS and TOTP dialogs.
                bool textIsValid = !string.IsNullOrEmpty(textBox.Text);
                isValid &= textIsValid;
            }
            return isValid;

        }

        /// <summary>
        /// This method runs every time the user changes one of the text boxes, if all textboxes have content in them
        /// it will change cause the submit button to change configuration, allowing the user to click on it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextChanged(object sender, EventArgs e)
        {
            bool answersValid = AreAnswersValid();
            if (answersValid)
            {
                submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_ENABLED;
                submitButton.ForeColor = Theme.SUBMIT_BUTTON_FORECOLOR_ENABLED;
            }
            else
            {
                submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
            }
            submitButton.Enabled = answersValid;
        }

        /// <summary>
        /// Triggers authentication process via the enter key
        /// </summary>
        private void OnLastQuestionTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            // The emptiness check runs before the key test, so any key in an incomplete form is
            // ignored.
            if (!AreAnswersValid())
            {//prevent the user from trying to authenticate if one of the answers has no text
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                // Stops the keystroke from reaching the text box once Return starts
                // authentication.
                e.SuppressKeyPress = true;
                DoPortalAuthentication();
            }
        }

        /// <summary>
        /// Triggers authentication process via the Submit Button
        /// </summary>
        private void OnSubmitButtonClick(object sender, System.EventArgs e)
        {
            DoPortalAuthentication();
        }

        /// <summary>
        /// Closes the form if the user clicks on the cancel button
        /// </summary>
        private void OnCancelButtonClick(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Logic Methods

        /// <summary>
        /// Calls the authentication methods, while displaying the loading spinner to the user while the form is loading
        /// and after the authentication has completed.
        /// </summary>
        private void DoPortalAuthentication()
        {
            // A new spinner is created on each attempt and closed in RunWorkerCompleted.
            spinner = CredControlFactory.GetSpinner(this);
            spinner.Show();

            //get the answers encrypted first, as not to let the clear text unencrypted for long
            encryptedAnswers.Clear();
            foreach (TextBox textBox in questionTextBoxFields)
            {
                byte[] answerEncrypted;
                // Encoding.Default is the system ANSI code page, and
                // GetDecryptedQuestionsAndAnswers decodes with the same encoding, so the two must
                // stay matched.
                credCrypt.Protect(System.Text.Encoding.Default.GetBytes(textBox.Text), out answerEncrypted);
                encryptedAnswers.Add(answerEncrypted);
            }

            errorMessage.Text = ""; //clears possible old error messages
            bool portalValidated = false;
            // Written by the task and polled by the worker. It is the only signal that the server
            // call has finished.
            bool operationComplete = false; // We use this bool to sync the main thread (this) with the background process.
            Task.Run(async () => //makes the operation run in the background
            {
                try
                {
                 // Unprotects the answers on the background thread, just before the call.
                 portalValidated = _API.VerifyChallengeResponse(_user, GetDecryptedQuestionsAndAnswers(), _clientConfig);
                }
                catch (Exception)
                {
                        // Any exception, including a network or server failure, is reported to the
                        // user as a failed authentication.
                        portalValidated = false;
                }
                finally
                {
                    // Set in finally so the polling loop always ends, even when the call throws.
                    operationComplete = true;
                }
            });

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(
            delegate (object s, DoWorkEventArgs workerEvent)
            {
                // Polls once a second, so the result can appear up to one second after the server
                // answers.
                while (!operationComplete)
                {
                    Thread.Sleep(1000);
                }
            });

            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
            delegate (object s, RunWorkerCompletedEventArgs workerEvent)
            {
                // RunWorkerCompleted runs on the thread that started the worker, which is the UI
                // thread here, so controls can be touched directly.
                spinner.Close();
                //This event handler is the "join" or "suspend" part of the system, the main or UI thread will wait for it to run.
                if (portalValidated)
                {
                    // Setting DialogResult before Close is what tells the caller the check passed.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    foreach (TextBox textBox in questionTextBoxFields)
                    {//when the user misses on the authentication the questions are cleared out for the next try
                        textBox.Text = "";
                    }
                    errorMessage.Text = "Authentication Failed";
                }
            });
            backgroundWorker.RunWorkerAsync();//start checking to see state, if process stops resume thread.
        }

        /// <summary>
        /// Gets all the decrypted questions and answers and adds them to a list
        /// </summary>
        /// <returns>a list containing a pair of cleartext question and answer</returns>
        private List<QuestionsAndAnswer> GetDecryptedQuestionsAndAnswers()
        {
            // Only pairs with a non-empty answer are added, so the list can be shorter than
            // _questions.
            List<QuestionsAndAnswer> qa = new List<QuestionsAndAnswer>();
            // Loops over _questions.Count, so encryptedAnswers must hold at least that many
            // entries. It is filled once per text box, one box per question.
            int listSize = _questions.Count;
            for (int i = 0; i < listSize; i++)
            {
                byte[] answer;
                credCrypt.UnProtect(encryptedAnswers[i], out answer);
                if ((answer != null) && (answer.Length > 0))//only adding answers that are not null
                {
                    qa.Add(new QuestionsAndAnswer
                    {
                        question = _questions[i],
                        answer = System.Text.Encoding.Default.GetString(answer)
                    });
                }
            }
            return qa;
        }

        #endregion


    }
}
