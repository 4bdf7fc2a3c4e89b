using System;
using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI.CP.BasePlugin
{
    /// <summary>
    /// Class for UsernamePage form
    /// Creates simple form for username text box
    /// </summary>
    public class UserNamePage : CredUIFormBase
    {

        /// <summary>
        /// ./*Fields that will be added*./
        /// </summary>
        private Label label;
        private TextBox usernameTextBox;
        private CredButton submitButton;
        private CredButton cancelButton;

        /// <summary>
        /// username text box value
        /// </summary>
        private string username = "";

        /// <summary>
        /// Constructor that nitializes UsernamePage and has no parameters
        /// </summary>
        public UserNamePage()
        {
            AddFieldsToForm();
        }

        /// <summary>
        /// Add fields to the form
        /// </summary>
        private void AddFieldsToForm()
        {
            AddLabel();
            AddTextField();
            AddSubmitButton();
            AddCancelButton();
        }

        /// <summary>
        /// Add label to the form
        /// </summary>
        private void AddLabel()
        {
            label = CredControlFactory.GetLabel("Username", 20);
            Controls.Add(label);
        }

        /// <summary>
        /// Add username text box to the form
        /// </summary>
        private void AddTextField()
        {
            usernameTextBox = CredControlFactory.GetTextBox(40, false);
            usernameTextBox.TextChanged += new EventHandler(OnUsernameTextChanged);
            usernameTextBox.KeyUp += new KeyEventHandler(OnTextBoxEnterPress);
            Controls.Add(usernameTextBox);
        }

        /// <summary>
        /// Add submit button
        /// </summary>
        private void AddSubmitButton()
        {
            submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT, CredButtonType.Normal, 0);
            // Submit starts disabled and grey; the text-changed handler enables it once the text
            // is valid.
            submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
            submitButton.Enabled = false;
            submitButton.Click += new EventHandler(OnSubmitButtonClick);
            Controls.Add(submitButton);
        }

        /// <summary>
        /// Add cancel button
        /// </summary>
        private void AddCancelButton()
        {
            cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel, 0);
            cancelButton.Click += new EventHandler(OnCancelButtonClick);
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Live enables or disables submit button according to text availability
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUsernameTextChanged(object sender, EventArgs e)
        {
            CredControlUtility.OnValidTextChangeEnableButton(usernameTextBox, submitButton);
        }

        /// <summary>
        /// Listens to enter press on username text box and submits the form on event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
        {
            // Blank or whitespace input ignores every key, so Enter cannot submit an empty
            // username.
            if (string.IsNullOrWhiteSpace(usernameTextBox.Text))
            {
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops the Enter key from also reaching the text box.
                e.SuppressKeyPress = true;
                this.DialogResult = DialogResult.OK;
                // The username is copied before Close so GetUsername still returns it after the
                // form is gone.
                username = usernameTextBox.Text;
                this.Close();
            }
        }

        /// <summary>
        /// Function that gets invoked when Submit button is clicked. Stores the
        /// entered username and closes the form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            // Submit is only reachable when enabled, so this relies on the text-change validation
            // rather than checking the text again.
            username = usernameTextBox.Text;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Function that gets invoked when Cancel button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Simply returns username textbox string
        /// </summary>
        /// <returns>Username textbox value</returns>
        public string GetUsername()
        {
            // Returns an empty string if the form was cancelled or closed before submitting.
            return username;
        }
    }
}
