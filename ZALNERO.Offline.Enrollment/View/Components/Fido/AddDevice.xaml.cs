/*
 * Code-behind for a device PIN field made of a password box and a text box overlay. The overlay
 * does two jobs: it shows the "Enter Device Pin" placeholder when the PIN is empty, and it shows
 * the PIN in plain text when revealed. Each change to the PIN is copied into the FidoTabViewModel
 * and mirrored into the overlay. The eye control or Alt+F8 reveals the PIN, and a key release in
 * the overlay or the eye control hides it again. _isFidoDevicePinMasked records which of the two
 * controls is currently in front.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALNERO.Offline.Enrollment.ViewModel.Tabs;

namespace ZALNERO.Offline.Enrollment.View.Components.Fido
{
    public partial class AddDevice
    {
        /// <summary>
        /// The overlay's focus handler reads this to tell placeholder mode from plaintext mode.
        /// </summary>
        private bool _isFidoDevicePinMasked = true;

        public AddDevice()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Mirroring the PIN into the overlay on every change lets a later reveal show the current
        /// value without copying it. An empty PIN turns the overlay back into a placeholder and
        /// hides the eye.
        /// </summary>
        private void DevicePinChanged(object sender, RoutedEventArgs e)
        {
            (DataContext as FidoTabViewModel).EnrollmentDevicePin = FidoDevicePinPasswordBox.Password;
            if (FidoDevicePinPasswordBox.Password.Length == 0)
            {
                FidoDevicePinTextBoxMask.Text = "Enter Device Pin";
                FidoDevicePinTextBoxMask.Visibility = Visibility.Visible;
                FidoDevicePinPasswordBoxEye.Visibility = Visibility.Hidden;
            }
            else
            {
                FidoDevicePinTextBoxMask.Text = FidoDevicePinPasswordBox.Password;
                FidoDevicePinTextBoxMask.Visibility = Visibility.Hidden;
                FidoDevicePinPasswordBoxEye.Visibility = Visibility.Visible;
            }
        }

        private void FidoDevicePinPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Both Alt keys are read from the keyboard's current state, so either one with F8
            // counts as the chord.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (Keyboard.IsKeyDown(Key.F8))
                {
                    // Marks the chord as handled so the event stops routing further.
                    e.Handled = true;
                    RevealPassword();
                }
            }
        }

        /// <summary>
        /// In masked mode the overlay is only a placeholder, so focusing it moves the user to the
        /// password box. In revealed mode the overlay keeps focus.
        /// </summary>
        private void FidoDevicePinTextBoxMask_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isFidoDevicePinMasked)
            {
                FidoDevicePinTextBoxMask.Visibility = Visibility.Hidden;
                FidoDevicePinPasswordBox.Visibility = Visibility.Visible;
                FidoDevicePinPasswordBox.Focus();
            }
        }

        /// <summary>
        /// Any key released while the plaintext is shown masks the PIN again.
        /// </summary>
        private void FidoDevicePinTextBoxMask_KeyUp(object sender, KeyEventArgs e)
        {
            ConcealPassword();
        }

        private void FidoDevicePinPasswordBoxEye_ShowPlaintextPassword(object sender, RoutedEventArgs e)
        {
            RevealPassword();
        }

        private void FidoDevicePinPasswordBoxEye_HidePlaintextPassword(object sender, RoutedEventArgs e)
        {
            ConcealPassword();
        }

        /// <summary>
        /// Does nothing for an empty PIN, so placeholder text is never presented as the PIN.
        /// </summary>
        private void RevealPassword()
        {
            if (FidoDevicePinPasswordBox.Password.Length > 0)
            {
                (DataContext as FidoTabViewModel).IsEnrollmentDevicePinVisible = true;
                _isFidoDevicePinMasked = false;
                FidoDevicePinPasswordBox.Visibility = Visibility.Hidden;
                FidoDevicePinTextBoxMask.Foreground = Brushes.Black;
                FidoDevicePinTextBoxMask.Visibility = Visibility.Visible;
                // Puts the caret after the last character before focus moves to the overlay.
                FidoDevicePinTextBoxMask.Select(FidoDevicePinTextBoxMask.Text.Length, 0);
                FidoDevicePinTextBoxMask.Focus();
            }
        }

        /// <summary>
        /// Undoes RevealPassword. The light gray foreground it restores is what a later empty-PIN
        /// placeholder is drawn in.
        /// </summary>
        private void ConcealPassword()
        {
            if (FidoDevicePinPasswordBox.Password.Length > 0)
            {
                (DataContext as FidoTabViewModel).IsEnrollmentDevicePinVisible = false;
                FidoDevicePinPasswordBox.Visibility = Visibility.Visible;
                FidoDevicePinPasswordBox.Focus();
                FidoDevicePinTextBoxMask.Foreground = Brushes.LightGray;
                FidoDevicePinTextBoxMask.Visibility = Visibility.Hidden;
                _isFidoDevicePinMasked = true;
            }
        }
    }
}
