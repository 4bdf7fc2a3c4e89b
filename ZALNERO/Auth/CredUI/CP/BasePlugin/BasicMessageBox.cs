using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI.CP.BasePlugin
{
    /// <summary>
    /// Class for showing windows message box
    /// </summary>
    public class BasicMessageBox
    {
        /// <summary>
        /// Show Windows message box with message
        /// </summary>
        /// <param name="message">Message to be displayed</param>
        public static void Show(string message)
        {
            // The hidden TopMost form is passed as the owner so the message box appears above
            // other windows instead of behind them.
            Form ownerForm = new Form();
            ownerForm.TopMost = true;
            ownerForm.Focus();
            ownerForm.Activate();
            MessageBox.Show(ownerForm, message);
        }
    }
}
