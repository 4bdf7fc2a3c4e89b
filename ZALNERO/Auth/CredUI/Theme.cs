/*
 * Holds the fixed pixel sizes and colours that the CredUI forms, controls and spinner use for
 * their layout.
 */
using System.Drawing;

namespace ZALNERO.Auth.CredUI
{
    /// <summary>
    /// Sizes and colours shared by the CredUI forms.
    /// </summary>
    public static class Theme
    {
        public const string WINDOW_TITLE = "Sign in";
        public const int WINDOW_WIDTH = 360;
        /// <summary>
        /// The client area is 360 by 270 pixels; labels, text boxes and combo boxes span 360 - 2 *
        /// 20 = 320 pixels of it.
        /// </summary>
        public const int WINDOW_HEIGHT = 270;
        public const int MARGIN = 20;
        public const int CONTROL_HEIGHT = 20;
        public const int BUTTON_WIDTH = 100;
        /// <summary>
        /// The bottom button row starts at 270 - 20 - 30 = 220, and a Cancel button's left edge
        /// sits at 360 - 20 - 100 = 240.
        /// </summary>
        public const int BUTTON_HEIGHT = 30;
        /// <summary>Top of the bottom row of buttons.</summary>
        public const int BUTTON_ROW_TOP = WINDOW_HEIGHT - MARGIN - BUTTON_HEIGHT;

        public static readonly Color WINDOW_BACKCOLOR = Color.White;
        public static readonly Color ERROR_MESSAGE_COLOR = Color.Firebrick;
        public static readonly Color SUBMIT_BUTTON_BACKCOLOR_ENABLED = Color.SteelBlue;
        public static readonly Color SUBMIT_BUTTON_FORECOLOR_ENABLED = Color.White;
        /// <summary>
        /// Shown while the submit button's text box is empty or holds only white space.
        /// </summary>
        public static readonly Color SUBMIT_BUTTON_BACKCOLOR_DISABLED = Color.LightGray;
        public static readonly Color BUTTON_BACKCOLOR = Color.Gainsboro;
        public static readonly Color SPINNER_BACKCOLOR = Color.WhiteSmoke;
    }
}
