using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI
{
    /// <summary>
    /// Base of every CredUI form: a fixed dialog of the theme's size that the plugins fill with
    /// their controls and show modally through Run.
    /// </summary>
    public class CredUIFormBase : Form
    {
        protected const string SUBMIT_BUTTON_TEXT = "Submit";
        protected const string CANCEL_BUTTON_TEXT = "Cancel";

        public CredUIFormBase()
        {
            Text = Theme.WINDOW_TITLE;
            ClientSize = new System.Drawing.Size(Theme.WINDOW_WIDTH, Theme.WINDOW_HEIGHT);
            BackColor = Theme.WINDOW_BACKCOLOR;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        /// <summary>
        /// Shows the form modally on top of other windows.
        /// </summary>
        /// <returns>true when the form closed with OK</returns>
        public virtual bool Run()
        {
            Activate();
            TopMost = true;
            return ShowDialog() == DialogResult.OK;
        }
    }
}
