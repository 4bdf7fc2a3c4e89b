using System.Drawing;
using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI
{
    /// <summary>
    /// A borderless "please wait" window laid over the top part of its owner form.
    /// </summary>
    public class Spinner : Form
    {
        private readonly Form _owner;
        private readonly int _height;

        public Spinner(Form owner, int height)
        {
            _owner = owner;
            _height = height;
            Owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.SPINNER_BACKCOLOR;
            Controls.Add(new Label { Text = "Please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        /// <summary>
        /// A spinner that leaves the bottom row of buttons uncovered, so Cancel stays usable.
        /// </summary>
        public static Spinner GetSpinnerForPartialOverlay(Form owner)
        {
            return new Spinner(owner, Theme.BUTTON_ROW_TOP - Theme.MARGIN);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            Bounds = new Rectangle(_owner.PointToScreen(Point.Empty), new Size(_owner.ClientSize.Width, _height));
            base.OnLoad(e);
        }
    }
}
