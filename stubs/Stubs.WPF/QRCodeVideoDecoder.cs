// Stand-in for the QR code camera decoder (not in the tree and not served): this machine has no
// camera capture, so CameraPresent is false and the QR code sign-in reports the camera missing.
using System.Windows.Forms;

namespace QRCodeVideoDecoder
{
    public class QRCodeVideoDecoder : Form
    {
        private readonly Label _label = new Label { Dock = DockStyle.Top };

        public QRCodeVideoDecoder()
        {
            Controls.Add(_label);
        }

        public QRCodeVideoDecoder(object log, object user) : this()
        {
        }

        /// <summary>The text of the last code read; empty, as nothing is read here.</summary>
        public string QRCode { get; private set; } = string.Empty;

        public bool CameraPresent()
        {
            return false;
        }

        public void changeLabelText(string text)
        {
            _label.Text = text;
        }
    }
}
