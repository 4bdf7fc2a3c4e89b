using System.Windows.Forms;

namespace ZALNERO.Auth.CredUI
{
    /// <summary>
    /// Where and how a CredUI button is drawn: Cancel sits at the right of the bottom row, the
    /// others left of it; Main buttons are wide.
    /// </summary>
    public enum CredButtonType
    {
        Normal,
        Default,
        Main,
        Cancel
    }

    /// <summary>
    /// Button of the CredUI forms.
    /// </summary>
    public class CredButton : Button
    {
    }

    /// <summary>
    /// Builds the controls of the CredUI forms, laid out at the given top in the form's width.
    /// </summary>
    public static class CredControlFactory
    {
        public static Label GetLabel(string text, int top)
        {
            return new Label
            {
                Text = text,
                Top = top,
                Left = Theme.MARGIN,
                Width = Theme.WINDOW_WIDTH - 2 * Theme.MARGIN,
                Height = Theme.CONTROL_HEIGHT,
                AutoEllipsis = true
            };
        }

        public static TextBox GetTextBox(int top, bool isPassword = false)
        {
            TextBox textBox = new TextBox
            {
                Top = top,
                Left = Theme.MARGIN,
                Width = Theme.WINDOW_WIDTH - 2 * Theme.MARGIN
            };
            if (isPassword)
            {
                textBox.PasswordChar = '*';
            }
            return textBox;
        }

        public static ComboBox GetComboBox(int top)
        {
            return new ComboBox
            {
                Top = top,
                Left = Theme.MARGIN,
                Width = Theme.WINDOW_WIDTH - 2 * Theme.MARGIN,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
        }

        /// <param name="top">top of the button; 0 puts it in the bottom row</param>
        public static CredButton GetButton(string text, CredButtonType type = CredButtonType.Default, int top = 0)
        {
            CredButton button = new CredButton
            {
                Text = text,
                Top = top == 0 ? Theme.BUTTON_ROW_TOP : top,
                Height = Theme.BUTTON_HEIGHT,
                Width = Theme.BUTTON_WIDTH,
                BackColor = Theme.BUTTON_BACKCOLOR,
                FlatStyle = FlatStyle.Flat
            };
            int cancelLeft = Theme.WINDOW_WIDTH - Theme.MARGIN - Theme.BUTTON_WIDTH;
            switch (type)
            {
                case CredButtonType.Cancel:
                    button.Left = cancelLeft;
                    break;
                case CredButtonType.Main:
                    button.Left = Theme.MARGIN;
                    button.Width = cancelLeft - 2 * Theme.MARGIN;
                    break;
                default:
                    button.Left = cancelLeft - Theme.MARGIN - Theme.BUTTON_WIDTH;
                    break;
            }
            return button;
        }

        /// <summary>
        /// A spinner covering the whole form while a check runs.
        /// </summary>
        public static Spinner GetSpinner(Form owner)
        {
            return new Spinner(owner, owner.ClientSize.Height);
        }
    }

    public static class CredControlUtility
    {
        /// <summary>
        /// Enables the button only while the text box holds more than white space.
        /// </summary>
        public static void OnValidTextChangeEnableButton(TextBox textBox, CredButton button)
        {
            bool valid = !string.IsNullOrWhiteSpace(textBox.Text);
            if (valid)
            {
                button.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_ENABLED;
                button.ForeColor = Theme.SUBMIT_BUTTON_FORECOLOR_ENABLED;
            }
            else
            {
                button.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
            }
            button.Enabled = valid;
        }
    }
}
