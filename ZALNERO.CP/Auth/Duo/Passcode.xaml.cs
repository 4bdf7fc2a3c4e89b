using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Interaction logic for Passcode.xaml
    /// </summary>
    public partial class Passcode : Window, IAuthPlugin
    {
        private IVMUser _viewModel = null;
        private ICallback _callback = null;

        protected ISettings _pluginSettings = null;

        /// <summary>
        /// True while the PasswordBox is the visible input. False while the plain text box shows
        /// the typed passcode.
        /// </summary>
        private bool _IsPasscodeVisible = true;

        public Passcode()
        {
            var log = new Factory((Dictionary<string, string>)null).NewLogInstance();

            log.Debug("Duo Passcode: Initializing component");
            InitializeComponent();

            // Attach the view model to the form
            _viewModel = DataContext as IVMUser;

            log.Debug("Duo Passcode: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
        }

        private void AuthenticationComplete(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Prompt the user for a Duo passcode, authenticate the entered passcode, and return the status of the operation
        /// </summary>
        /// <returns>The status (WinFormsSupport.VM_STATUS) of the operation</returns>
        public int AuthenticateUser(IUser user)
        {
            // The user must be set before ShowDialog, since the view model works with it while the
            // dialog is open.
            _viewModel.User = user;
            ShowDialog();
            return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
        }

        public int EnrollUser(IUser user)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// To authenticate, we must pass the settings for each plugin to the View Model properties.
        /// </summary>

        public int Initialize(ISettings settings, ICallback callback)
        {
            try
            {
                (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(settings, callback);
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        public void UnInitialize()
        {

        }

        public IUser User
        {
            get
            {
                return _viewModel.User;
            }
            set
            {
                _viewModel.User = value;
            }
        }

        private void PasscodeChanged(object sender, RoutedEventArgs e)
        {
            // An empty PasswordBox brings back the gray "Enter Passcode" placeholder and hides the
            // eye icon.
            if (txtPasscode.Password.Length == 0)
            {
                txtPasscodeMask.Visibility = Visibility.Visible;
                txtPasscodeMask.Text = "Enter Passcode";
                imgEye.Visibility = Visibility.Hidden;
            }
            else
            {
                txtPasscodeMask.Visibility = Visibility.Hidden;
                // Mirrors the passcode into the plain text box so it can be shown in clear text on
                // demand.
                txtPasscodeMask.Text = txtPasscode.Password;
                imgEye.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Clicking the placeholder hands focus to the PasswordBox, but not while the clear text is
        /// being revealed.
        /// </summary>
        private void GotFocus(object sender, RoutedEventArgs e)
        {
            if (_IsPasscodeVisible == true)
            {
                txtPasscodeMask.Visibility = Visibility.Hidden;
                txtPasscode.Visibility = Visibility.Visible;
                txtPasscode.Focus();
            }
        }

        private void imgEye_MouseDown(object sender, RoutedEventArgs e)
        {
            RevealPassword();
        }

        private void imgEye_Event_HidePlaintextPassword(object sender, RoutedEventArgs e)
        {
            ConcealPassword();
        }

        private void txtPasscodeMask_KeyUp(object sender, KeyEventArgs e)
        {
            ConcealPassword();
        }

        /// <summary>
        /// Alt+F8 shows the passcode in clear text while the PasswordBox has focus.
        /// </summary>
        private void txtPasscode_KeyDown(object sender, KeyEventArgs e)
        {
            //Reveal the password plaintext for ALT + F8
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                // Marking the key as handled keeps Alt+F8 from reaching other handlers.
                if (Keyboard.IsKeyDown(Key.F8))
                {
                    //Handled = true to ensure KeyDown event to be handled within the focused TextBox.
                    e.Handled = true;
                    RevealPassword();
                }
            }
        }

        private void RevealPassword()
        {
            //For Security, only if characters present inside the textbox
            //should the event executed.
            if (txtPasscode.Password.Length > 0)
            {
                // Cleared first so the GotFocus handler, fired by the Focus call below, does not
                // switch straight back to the PasswordBox.
                _IsPasscodeVisible = false;
                //For revealing the plaintext password, use textbox element
                //and hide the original passwordbox
                txtPasscode.Visibility = Visibility.Hidden;
                // A dark color replaces the placeholder gray so the revealed text is readable.
                txtPasscodeMask.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 31, 84, 115));
                txtPasscodeMask.Visibility = Visibility.Visible;
                // Puts the caret at the end of the revealed text.
                txtPasscodeMask.Select(txtPasscodeMask.Text.Length, 0);
                txtPasscodeMask.Focus();
            }
        }

        private void ConcealPassword()
        {
            //For security, only if characters present inside the textbox
            //should the event executed.
            if (txtPasscode.Password.Length > 0)
            {
                //Conceal the password.
                txtPasscode.Visibility = Visibility.Visible;
                // Focus goes back to the PasswordBox before the plain text box is hidden, so
                // typing continues in the masked field.
                txtPasscode.Focus();
                txtPasscodeMask.Foreground = Brushes.LightGray;
                txtPasscodeMask.Visibility = Visibility.Hidden;
                _IsPasscodeVisible = true;
            }
        }


        /// <summary>
        /// Used by both the Submit button and the image. It reads IsUIElementVisible from the view
        /// model to hide the passcode inputs while a request runs, and to show them again when it
        /// ends.
        /// </summary>
        private void PasscodeVisibilityOnSpinnerShow(object sender, EventArgs e)
        {
            //To hide passcode text visibility when the login is in progress...
            //In order to disable repetition on button, passcode has been disabled
            if ((DataContext as PasscodeViewModelBase).IsUIElementVisible == true)
            {
                //Hide passcode (usernameless application) to prevent repetitive action on 'Submit'
                //and 'X' button.
                txtPasscode.Visibility = Visibility.Hidden;
                txtPasscodeMask.Visibility = Visibility.Hidden;
                imgEye.Visibility = Visibility.Hidden;
            }
            else
            {
                //Reset the visibility back to data accepting from user.
                txtPasscode.Visibility = Visibility.Visible;
                txtPasscodeMask.Visibility = txtPasscode.Password.Length == 0 ? Visibility.Visible : Visibility.Hidden;
                // The eye icon stays hidden either way; PasscodeChanged shows it again on the next
                // edit.
                imgEye.Visibility = Visibility.Hidden;
            }
        }

        private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only when the label becomes visible.
            if (!(bool)e.NewValue) return;

            //Make the label able to receive focus
            BusySpinnerLabel.Focusable = true;

            //Transfer logical focus to the text
            BusySpinnerLabel.Focus();

            //Clear the Text property first
            BusySpinnerLabel.Text = string.Empty;


            //Use the Dispatcher to set the Text
            //with lower priority.
            Dispatcher.InvokeAsync(() =>
            {
                // The text is cleared and then set again at Background priority, after focus has
                // moved, so it changes after the label has focus.
                BusySpinnerLabel.Text = "Processing your request";
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

    }
}
