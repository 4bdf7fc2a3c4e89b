/*
 * Runs a multi-step forgot-password dialog inside a WPF window: step 1 confirms the user through a
 * challenge or authentication plugin, step 2 collects and checks a new password against a server
 * policy, and step 3 shows completion. Each Show method clears UIStackPanel, builds that step's
 * controls and sets _CurrentStep; NextStep, called when Next is pressed, then acts on whichever
 * step was built last. Plugins hosted by CommonShowDialog and AuthenticateByUserAgreement exchange
 * data with this class through session settings under "useridentity". Those settings are written
 * before the plugin runs and cleared in finally blocks, and recoveryToken is read back from them
 * before they are cleared. Two DispatcherTimers started in CreateCommandButtons adjust window
 * z-order once and close the window after about a minute with no user input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZALNERO.CredentialProvider;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using static ZALNERO.Helper.Windows.WinAPI;
using System.Text.RegularExpressions;
using ZALNERO.Helper.Windows;
using System.Speech.Synthesis;

namespace ZALNERO.Forgot.CP
{
    public class ForgotViewModel : ForgotViewModelBase, IDisposable
    {
        #region Fields
        /// <summary>
        /// Cleared whenever a dialog is rebuilt, so controls from an earlier step are not carried
        /// into the next one.
        /// </summary>
        private List<TextBox> _TextBoxList = new List<TextBox>();
        /// <summary>
        /// Answer boxes of the challenge-question step. Each answer box's PasswordChanged handler
        /// scans the whole list, so Next is enabled only when every answer is filled in.
        /// </summary>
        private List<PasswordBox> _PassBoxList = new List<PasswordBox>();
        private string otpcode = string.Empty;
        private string recoveryToken = string.Empty;
        /// <summary>
        /// Step that NextStep acts on: 0 before any dialog, 1 after a challenge dialog, 2 after the
        /// update-password dialog, 3 after the complete dialog. Show methods set it only as their
        /// last action, so a dialog that returns early leaves the previous step in place.
        /// </summary>
        private int _CurrentStep = 0;
        /// <summary>
        /// Per instance, so each dialog runs the z-order block on its own first tick.
        /// </summary>
        private ulong tickNumber = 0;
        /// <summary>
        /// Idle limit in seconds. The inactivity timer checks once a second, so the window closes
        /// on the first tick at or after 59 seconds without user input.
        /// </summary>
        private const int TIMEOUT_TIME = 59;
        private const string COMPLETE_DIALOG_HEADER = "Complete";
        /// <summary>
        /// Created in CreateCommandButtons. StopInactivityTimer, StartInactivityTimer and Dispose
        /// dereference it, so they must only run after CreateCommandButtons.
        /// </summary>
        private DispatcherTimer inactivityTimer = null;
        /// <summary>
        /// Set by the background password test when the server sent error details. UpdatePassword
        /// reads it to choose between the server text and the generic "Invalid Password" message.
        /// It is only rewritten in that failure branch, so it keeps its value across calls.
        /// </summary>
        public bool isErrorDetail = false;
        /// <summary>
        /// Every control is 392 units wide. The 55 and 50 values are star weights, not sizes: a
        /// two-column row splits 55:50, giving about 205 units on the left and 187 on the right.
        /// </summary>
        private const double forgotpassword_controls_width = 392;
        private const double forgotpassword_controls_visible_length = 50;
        private const double forgotpassword_controls_total_length = 55;
        /// <summary>
        /// Built by ShowUpdatePasswordDialog. Each box's PasswordChanged handler reads the other
        /// box, and UpdatePassword reads _Password, so both rely on that dialog having been shown
        /// first.
        /// </summary>
        private PasswordBox _Password = null;
        private PasswordBox _Confirm = null;
        /// <summary>
        /// Heading whose "(n/m met)" count SetMinCharSetLabelContent rewrites each time charMeet
        /// changes.
        /// </summary>
        private Label minCharSetLabel;
        private Label minMatchingAttributeLabel;
        /// <summary>
        /// Number of character sets currently credited to the typed password. ValidatePassword
        /// moves it by at most one per call, and the five flags below record which sets are
        /// credited so that no set is counted twice.
        /// </summary>
        private int charMeet;
        /// <summary>
        /// Shared by every password box this class builds; true while the text is masked. The
        /// placeholder TextBox hands focus to its PasswordBox only while this is true, so focusing
        /// a revealed box does not hide it again.
        /// </summary>
        private bool _IsPasswordVisible = true;
        private bool isLowerCaseAlreadyChecked;
        private bool isUpperCaseAlreadyChecked;
        private bool isUnicodeAlreadyChecked;
        private bool isSpecialCharAlreadyChecked;
        private bool isNumberAlreadyChecked;
        /// <summary>
        /// Keys whose KeyUp on the new-password box is marked handled and skips the
        /// ValidatePassword rerun; any other key triggers a recount.
        /// </summary>
        List<Key> ignoredKeyList = new List<Key>()
        {
            Key.Escape, Key.Tab, 
            Key.Space, 
            Key.F1, 
            Key.F2, 
            Key.F3, 
            Key.F4, 
            Key.F5, 
            Key.F6, 
            Key.F7, 
            Key.F8, 
            Key.F9, 
            Key.F10, 
            Key.F11, 
            Key.F12, 
            Key.RightShift, 
            Key.LeftShift, 
            Key.LeftCtrl, 
            Key.RightCtrl, 
            Key.LeftAlt, 
            Key.RightAlt, 
            Key.LWin, 
            Key.RWin, 
            Key.Prior, 
            Key.Next, 
            Key.Home, 
            
            Key.End, 
            Key.Capital, 
            Key.Snapshot, 
            Key.Insert,
            Key.Return // enter key
        };

        #endregion Fields
         
        #region Properties

        public MainWindow UIWindow { get; set; }
        public StackPanel UIStackPanel { get; set; }
        public Label UIUserMessage { get; set; }
        public ResourceDictionary Resources { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public List<string> ImageIds { get; set; }
        public Button NextButton { get; set; }
        
        #endregion Properties

        #region Overrides

        /// <summary>
        /// Left empty, so base state changes trigger nothing here. Next is enabled and disabled
        /// directly through NextButton throughout this class.
        /// </summary>
        protected override void OnButtonStateChange()
        {
        }

        /// <summary>
        /// While any process named Narrator is running, the message appears in a modal MessageBox
        /// that blocks until dismissed. Otherwise it is only assigned to UserMessage.
        /// </summary>
        private void ShowUserMessage(string message)
        {
            var processesByName = Process.GetProcessesByName("Narrator");
            if (processesByName.Length != 0)
                MessageBox.Show(message);
            else
                UserMessage = message;
        }

        /// <summary>
        /// Returns true when the current step's action succeeded. Any unmatched step or
        /// authentication type falls through to false. Step 2's UpdatePassword also rebuilds the
        /// next screen itself, either the complete dialog or the update dialog again.
        /// </summary>
        public bool NextStep(Button btnNext)
        {
            // The caption is reset on every press. Only step 3 here, and a successful
            // UpdatePassword, change it to Done.
            btnNext.Content = "Next";
            switch (_CurrentStep)
            {
                // Each handler sends recoveryToken to the second authentication step and then
                // starts the reset. An AuthType with no case breaks out and returns false.
                case 1: //ConfirmChallenge
                    switch (AuthType)
                    {
                        case AuthenticationType.portalchallenge:
                            return HandlePortalChallenge();
                        case AuthenticationType.sms:
                            return HandleSMS();
                        case AuthenticationType.email:
                            return HandleEmail();
                        case AuthenticationType.pictograph:
                            return HandlePictograph();
                        case AuthenticationType.pingme:
                            return HandlePingme();
                        case AuthenticationType.totp:
                            return HandleTotp();
                        case AuthenticationType.duo:
                            return HandleDuo();
                        // The clients' recovery-token steps: the token they stored is what the
                        // reset step sends.
                        case AuthenticationType.recovery:
                        case AuthenticationType.recoverytoken:
                        case AuthenticationType.recoveryTokenAuthn:
                        case AuthenticationType.recovery_token:
                        case AuthenticationType.authySoftIdPush:
                        case AuthenticationType.resetpassword:
                            return HandleReset();
                    }
                    break;
                
                case 2: //UpdatePassword

                    return UpdatePassword();

                // In a password-change flow, marks the session as updated and clears
                // IsPasswordChange, so a second Done press does not write the setting again. This
                // step always returns false.
                case 3: //Done
                    if (User.IsPasswordChange == true)
                    {
                        User.SessionAccount.SetSettingAsBool("useridentity", "isupdated", true);
                        User.IsPasswordChange = false;
                    }
                    btnNext.Content = "Done";
                    return false;
             }
            return false;
        }

        /// <summary>
        /// Returns true only when both the second authentication step with recoveryToken and the
        /// reset init succeed; it stops at the first failure. HandlePortalChallenge, HandleSMS,
        /// HandleEmail and HandleTotp use the same sequence.
        /// </summary>
        private bool HandlePictograph()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Builds the password rules from the policy, followed by the new and confirm boxes whose
        /// handlers drive validation, then sets step 2. Returns false, without building the boxes
        /// or changing the step, when no policy can be obtained.
        /// </summary>
        public bool ShowUpdatePasswordDialog()
        {
            _TextBoxList.Clear();
            UIStackPanel.Children.Clear();

            if (_ResetInitResponse == null)
            {
                // With no reset-init response in memory, the policy stored as JSON in the session
                // setting passwordpolicy is used instead.
                _ResetInitResponse =
                    JsonConvert.DeserializeObject<ForgotPasswordResetInitResponse>(
                        _user.SessionAccount.GetSettingAsString("useridentity", "passwordpolicy"));
                if (_ResetInitResponse == null)
                {
                    return false;
                }
            }

            UIStackPanel.Children.Add(BuildHeaderLabel("Update Password"));


            List<CharSet> authcharSetList = null;
            if (_ResetInitResponse.passwordPolicy.charSets != null)
                authcharSetList = _ResetInitResponse.passwordPolicy.charSets;
        
            UIStackPanel.Children.Add(BuildLabel("Password Rules:"));

            // First rule row: min length in column 0, max length in column 1. This grid has no row
            // definitions, so SetRow with 1 resolves to its only row, and the column alone
            // separates the two labels.
            Grid myGrid = null;
            myGrid = new Grid();
            myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
            myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
            myGrid.Width = forgotpassword_controls_width;
            UIStackPanel.Children.Add(myGrid);

            var minLengthLabel = BuildLabel("Min Length: " + _ResetInitResponse.passwordPolicy.minLength.ToString());
            Grid.SetColumn(minLengthLabel, 0);
            Grid.SetRow(minLengthLabel, 0);
            myGrid.Children.Add(minLengthLabel);
            
            var maxLengthLabel = BuildLabel("Max Length: " + _ResetInitResponse.passwordPolicy.maxLength.ToString());
            Grid.SetColumn(maxLengthLabel, 1);
            Grid.SetRow(maxLengthLabel, 1);
            myGrid.Children.Add(maxLengthLabel);
            
            // 1-based position of the current set. Odd positions start a new two-column grid and
            // go on the left; even positions go on the right. For example, three sets give one
            // grid holding sets 1 and 2 and another holding set 3.
            int charsetCount = 1;

            myGrid = new Grid();
            myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
            myGrid.Width = forgotpassword_controls_width;
            UIStackPanel.Children.Add(myGrid);
            if (_ResetInitResponse.passwordPolicy.charSets != null)
            {
                // charMeet is not reset when the dialog is rebuilt, so the count carries over from
                // earlier validation. For example, requiredCharSets 3 with charMeet 1 reads "(1/3
                // met)".
                minCharSetLabel = BuildLabel($"Your new password MUST meet {_ResetInitResponse.passwordPolicy.requiredCharSets} of the following ({charMeet}/{_ResetInitResponse.passwordPolicy.requiredCharSets} met)");
            }
            else
            {
                minCharSetLabel = BuildLabel("Contain at least 1 of each of the following");
            }
            minCharSetLabel.FontWeight = FontWeights.Bold;
            Grid.SetColumn(minCharSetLabel, 0);
            Grid.SetRow(minCharSetLabel, 0);
            myGrid.Children.Add(minCharSetLabel);

            // With no server sets, four fixed captions are shown: upper and lower in the first
            // grid, number and special in the second.
            if (authcharSetList == null)
            {
                for (int i = 1; i <= 4; i++)
                {
                    if (i % 2 != 0)
                    {
                        myGrid = new Grid();
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_total_length, GridUnitType.Star) });
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
                        myGrid.Width = forgotpassword_controls_width;
                        UIStackPanel.Children.Add(myGrid);
                    }
                    string labelContent = string.Empty;

                    if (i == 1)
                    {
                        labelContent = "Upper case character(s)";
                    }

                    if (i == 2)
                    {
                        labelContent = "Lower case character(s)";
                    }

                    if (i == 3)
                    {
                        labelContent = "Number(s)";
                    }

                    if (i == 4)
                    {
                        labelContent = "Special character (e.g. !@#$%^&*)";
                    }

                    var charsetLabel = BuildLabel(labelContent);

                    if (i % 2 == 0)
                    {
                        Grid.SetColumn(charsetLabel, 1);
                        Grid.SetRow(charsetLabel, 1);
                    }
                    else
                    {
                        Grid.SetColumn(charsetLabel, 0);
                        Grid.SetRow(charsetLabel, 0);
                    }

                    myGrid.Children.Add(charsetLabel);
                }
            }
            else
            {
                foreach (var charSet in authcharSetList)
                {
                    if (charsetCount % 2 != 0)
                    {
                        myGrid = new Grid();
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_total_length, GridUnitType.Star) });
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
                        myGrid.Width = forgotpassword_controls_width;
                        UIStackPanel.Children.Add(myGrid);
                    }
                    // Default caption for an unrecognised id: the minimum followed by the type
                    // capitalised. For example, min 2 and type "DIGITS" give "2 Digits". An empty
                    // type makes First() throw. Known ids replace this caption below.
                    string charsetLabelContent = $"{charSet.min.ToString()} {charSet.type.First().ToString().ToUpper() + charSet.type.Substring(1).ToLower()}";
                    if (charSet.id.Equals("charset.symbols"))
                    {
                        charsetLabelContent = $"Minimum {charSet.min.ToString()} Symbols(e.g. !@#$%^&*)";
                    }
                    if (charSet.id.Equals("charset.lower"))
                    {
                        charsetLabelContent = $"Minimum {charSet.min.ToString()} Lower case character(s)";
                    }
                    if (charSet.id.Equals("charset.upper"))
                    {
                        charsetLabelContent = $"Minimum {charSet.min.ToString()} Upper case character(s)";
                    }
                    if (charSet.id.Equals("charset.digits"))
                    {
                        charsetLabelContent = $"Minimum {charSet.min.ToString()} Number(s)";
                    }
                    if (charSet.id.Equals("charset.unicode"))
                    {
                        charsetLabelContent = $"Minimum {charSet.min.ToString()} Unicode characters(s)";
                    }

                    var charsetLabel = BuildLabel(charsetLabelContent);

                    if (charsetCount % 2 == 0)
                    {
                        Grid.SetColumn(charsetLabel, 1);
                        Grid.SetRow(charsetLabel, 1);
                    }
                    else
                    {
                        Grid.SetColumn(charsetLabel, 0);
                        Grid.SetRow(charsetLabel, 0);
                    }

                    myGrid.Children.Add(charsetLabel);

                    charsetCount++;
                }
            }

            // Min Matching Attribute
            var authMatchingAttributeList = _ResetInitResponse.passwordPolicy.matchingAttributes;
            if (authMatchingAttributeList != null)
            {
                myGrid = new Grid();
                myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
                myGrid.Width = forgotpassword_controls_width;
                UIStackPanel.Children.Add(myGrid);

                minMatchingAttributeLabel = BuildLabel($"Do NOT use attribute(s):");
                minMatchingAttributeLabel.FontWeight = FontWeights.Bold;
                Grid.SetColumn(minMatchingAttributeLabel, 0);
                Grid.SetRow(minMatchingAttributeLabel, 0);
                myGrid.Children.Add(minMatchingAttributeLabel);

                // The 1-based counter drives the odd/even layout and the 0-based index reads the
                // list. Both advance together, so nameIndexer always equals matchingAttributeCount
                // minus 1.
                int matchingAttributeCount = 1;
                int nameIndexer = 0;

                while (matchingAttributeCount <= authMatchingAttributeList.Count)
                {
                    if (matchingAttributeCount % 2 != 0)
                    {
                        myGrid = new Grid();
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_total_length, GridUnitType.Star) });
                        myGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(forgotpassword_controls_visible_length, GridUnitType.Star) });
                        myGrid.Width = forgotpassword_controls_width;
                        UIStackPanel.Children.Add(myGrid);
                    }

                    var matchingAttributeLabel = BuildLabel(_ResetInitResponse.passwordPolicy.matchingAttributes[nameIndexer].friendlyName);

                    if (matchingAttributeCount % 2 == 0)
                    {
                        Grid.SetColumn(matchingAttributeLabel, 1);
                        Grid.SetRow(matchingAttributeLabel, 1);
                    }
                    else
                    {
                        Grid.SetColumn(matchingAttributeLabel, 0);
                        Grid.SetRow(matchingAttributeLabel, 0);
                    }

                    myGrid.Children.Add(matchingAttributeLabel);

                    matchingAttributeCount++;
                    nameIndexer++;
                }
            }

            // When the shared flags show that the previous change failed, Next starts disabled. A
            // message is set only when the stored result code equals 1325 or the account is local.
            if (!RapidIdentityAPI.Utilities.IS_LAST_PASSWORD_CHANGE_SUCCESSFUL)
            {
                Log.Debug("Forgot: AuthenticateUser - Last password change failed, setting user message");
                if (RapidIdentityAPI.Utilities.AD_CHANGE_PASSWORD_RESULT == 1325 || RapidIdentityAPI.Utilities.IS_LOCALACCOUNT)
                    UserMessage = "Password was not updated due to policy violation";
                NextButton.IsEnabled = false;
            }

            _Password = BuildPassBox("pass", "New Password", UIStackPanel);
            // Does nothing until the confirm box has text. A mismatch disables Next. A match runs
            // full validation and also rejects a password equal to LOCAL_PWD_OLD. Next is enabled
            // only when the two passwords match, pass validation and differ from the old one.
            _Password.PasswordChanged += delegate (object sender, RoutedEventArgs e)
            {
                if (!_Confirm.Password.Equals(string.Empty))
                {
                    if (!_Confirm.Password.Equals(_Password.Password))
                    {
                        UserMessage = "Passwords do not match";
                        NextButton.IsEnabled = false;
                    }
                    else
                    {
                        if (ValidatePassword(_Password.Password))
                        {
                            if (RapidIdentityAPI.Utilities.LOCAL_PWD_OLD != null
                                && _Password.Password.Equals(RapidIdentityAPI.Utilities.LOCAL_PWD_OLD))
                            {
                                UserMessage = "Your new password must be different from your previous passwords.";
                                NextButton.IsEnabled = false;
                                return;
                            }

                            UserMessage = string.Empty;
                            NextButton.IsEnabled = true;
                        }
                        else
                        {
                            NextButton.IsEnabled = false;
                        }
                    }
                }
            };
            // Re-validates when focus leaves. A pass only clears the message and never enables
            // Next; enabling is left to the PasswordChanged handlers.
            _Password.LostFocus += delegate (object sender, RoutedEventArgs e)
            {
                if (!_Password.Password.Equals(string.Empty))
                {
                    if (ValidatePassword(_Password.Password))
                    {
                        UserMessage = "";
                    }
                    else
                    {
                        NextButton.IsEnabled = false;
                    }
                }
            };
            // The result is ignored; the call runs for its effect on charMeet, the heading and
            // UserMessage. Because each call moves charMeet by at most one set, each key release
            // lets the count catch up by one more set.
            _Password.KeyUp += delegate (object sender, KeyEventArgs e)
            {
                if (ignoredKeyList.Any(x => x == e.Key))
                {
                    e.Handled = true;
                }
                else
                {
                    ValidatePassword(_Password.Password);
                }
            };

            _Confirm = BuildPassBox("conFirm", "Confirm New Password", UIStackPanel);
            // Mirror of the handler above, triggered from the confirm side. The old-password
            // comparison uses the confirm text, which equals the new password at that point.
            _Confirm.PasswordChanged += delegate (object sender, RoutedEventArgs e)
            {
                if (!_Password.Password.Equals(string.Empty))
                {
                    if (!_Confirm.Password.Equals(_Password.Password))
                    {
                        UserMessage = "Passwords do not match";
                        NextButton.IsEnabled = false;
                    }
                    else
                    {
                        if (ValidatePassword(_Password.Password))
                        {
                            if (RapidIdentityAPI.Utilities.LOCAL_PWD_OLD != null
                                && _Confirm.Password.Equals(RapidIdentityAPI.Utilities.LOCAL_PWD_OLD))
                            {
                                UserMessage = "Your new password must be different from your previous passwords.";
                                NextButton.IsEnabled = false;
                                return;
                            }

                            UserMessage = string.Empty;
                            NextButton.IsEnabled = true;
                        }
                        else
                        {
                            NextButton.IsEnabled = false;
                        }
                    }
                }
            };
            // New boxes are empty, so Next starts disabled until both handlers enable it.
            if (_Password.Password.Equals(string.Empty))
            {
                NextButton.IsEnabled = false;

            }

            // The step is set only after every control exists. Focus goes to the first child, the
            // header label, which BuildHeaderLabel makes focusable.
            _CurrentStep = 2;
            UIStackPanel.Children[0].Focus();
            return true;
        }

        /// <summary>
        /// Returns true only when the length is within policy limits, charMeet has reached
        /// requiredCharSets, no blacklisted word matches and no blacklist regex matches. Counting
        /// is incremental: crediting or withdrawing a set returns false at once. For example, with
        /// sets lower and digits, requiredCharSets 2 and password "ab1", the first call credits
        /// lower (1/2), the second credits digits (2/2), and only the third reaches the later
        /// checks and returns true.
        /// </summary>
        private bool ValidatePassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                isLowerCaseAlreadyChecked = false;
                isUpperCaseAlreadyChecked = false;
                isNumberAlreadyChecked = false;
                isSpecialCharAlreadyChecked = false;
                isUnicodeAlreadyChecked = false;
                charMeet = 0;
                SetMinCharSetLabelContent(charMeet);
                return false;
            }

            // The number, upper and lower patterns match runs, so Matches counts runs rather than
            // characters: "a12b3" gives 2 digit matches. The special and unicode patterns match
            // single characters; unicode means anything outside code points 0 to 127.
            Regex rgxNum = new Regex("[0-9]+");
            Regex rgxUpper = new Regex("[A-Z]+");
            Regex rgxLower = new Regex("[a-z]+");
            Regex rgxSpecial = new Regex("[!@#$%^&*;]");
            Regex rgxUnicode = new Regex("[^\\u0000-\\u007F]");
            int requiredCharSets = _ResetInitResponse.passwordPolicy.requiredCharSets;
            int charsetCount = 0;

            var charsetList = _ResetInitResponse.passwordPolicy.charSets;
            if (charsetList != null && charsetList.Count > 0)
            {
                foreach (var charset in charsetList)
                {
                    var charsetMin = charset.min;
                    var charsetMax = charset.max;

                    // A max of 0 means no upper bound. It is replaced by the password length,
                    // which no match count can exceed.
                    if (charsetMax == 0)
                    {
                        charsetMax = password.Length;
                    }
                    charsetCount++;

                    // A set is credited when its regex matches and either the match count reaches
                    // min or does not exceed max. A set is withdrawn only when its regex no longer
                    // matches at all. The withdraw checks run on every loop pass, whatever the
                    // current charset id.
                    var lowerCaseResult = charset.id.Equals("charset.lower") && rgxLower.IsMatch(password) && ((rgxLower.Matches(password).Count >= charsetMin) || !(rgxLower.Matches(password).Count > charsetMax));
                    if (lowerCaseResult && !isLowerCaseAlreadyChecked && charMeet < requiredCharSets)
                    {
                        isLowerCaseAlreadyChecked = true;
                        charMeet++;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }
                    else if (isLowerCaseAlreadyChecked && !rgxLower.IsMatch(password))
                    {
                        isLowerCaseAlreadyChecked = false;
                        charMeet--;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }

                    var upperCaseResult = charset.id.Equals("charset.upper") && rgxUpper.IsMatch(password) && ((rgxUpper.Matches(password).Count >= charsetMin) || !(rgxUpper.Matches(password).Count > charsetMax));
                    if (upperCaseResult && !isUpperCaseAlreadyChecked && charMeet < requiredCharSets)
                    {
                        isUpperCaseAlreadyChecked = true;
                        charMeet++;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }
                    else if (isUpperCaseAlreadyChecked && !rgxUpper.IsMatch(password))
                    {
                        isUpperCaseAlreadyChecked = false; 
                        charMeet--;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }

                    var numberResult = charset.id.Equals("charset.digits") && rgxNum.IsMatch(password) && ((rgxNum.Matches(password).Count >= charsetMin) || !(rgxNum.Matches(password).Count > charsetMax));
                    if (numberResult && !isNumberAlreadyChecked && charMeet < requiredCharSets)
                    {
                        isNumberAlreadyChecked = true;
                        charMeet++;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }
                    else if (isNumberAlreadyChecked && !rgxNum.IsMatch(password))
                    {
                        isNumberAlreadyChecked = false;
                        charMeet--;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }

                    var specialResult = charset.id.Equals("charset.symbols") && rgxSpecial.IsMatch(password) && ((rgxSpecial.Matches(password).Count >= charsetMin) || !(rgxSpecial.Matches(password).Count > charsetMax));
                    if (specialResult && !isSpecialCharAlreadyChecked && charMeet < requiredCharSets)
                    {
                        isSpecialCharAlreadyChecked = true;
                        charMeet++;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }
                    else if (isSpecialCharAlreadyChecked && !rgxSpecial.IsMatch(password))
                    {
                        isSpecialCharAlreadyChecked = false;
                        charMeet--;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }

                    var unicodeResult = charset.id.Equals("charset.unicode") && rgxUnicode.IsMatch(password) && ((rgxUnicode.Matches(password).Count >= charsetMin) || !(rgxUnicode.Matches(password).Count > charsetMax));
                    if (unicodeResult && !isUnicodeAlreadyChecked && charMeet < requiredCharSets)
                    {
                        isUnicodeAlreadyChecked = true;
                        charMeet++;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }
                    else if (isUnicodeAlreadyChecked && !rgxUnicode.IsMatch(password))
                    {
                        isUnicodeAlreadyChecked = false;
                        charMeet--;
                        SetMinCharSetLabelContent(charMeet);
                        return false;
                    }

                    // Once enough sets are credited, the remaining sets are not examined.
                    if (charMeet == requiredCharSets)
                    {
                        break;
                    }
                }
            }

            // The length checks run only on calls that did not return early from the set counting,
            // so "too short" may appear one keystroke later than expected.
            if (password.Length < _ResetInitResponse.passwordPolicy.minLength)
            {
                UserMessage = "Password is too short";
                return false;
            }
            else if (password.Length > _ResetInitResponse.passwordPolicy.maxLength)
            {
                UserMessage = "Password is too long";
                return false;
            }

            // Too few sets: the message is cleared rather than set, because the heading label
            // already shows progress.
            if (charMeet < requiredCharSets)
            {
                UserMessage = string.Empty;
                return false;
            }

            UserMessage = string.Empty;

            // Black List 
            var blackListedList = _ResetInitResponse.passwordPolicy.blackListed;
            bool isMatched = false;
            // In entire-match mode the whole password is compared against each entry. Otherwise
            // any entry contained in the password rejects it. The case-insensitive substring test
            // compares uppercased forms: entry "pass" rejects "MyPass1" because "MYPASS1" contains
            // "PASS".
            if (blackListedList != null && blackListedList.Count > 0)
            {
                if (_ResetInitResponse.passwordPolicy.blackListMatchEntire)
                {
                    if (_ResetInitResponse.passwordPolicy.blackListCaseSensitive)
                    {
                        isMatched = blackListedList.Contains(password, StringComparer.Ordinal);
                    }
                    else
                    {
                        isMatched = blackListedList.Contains(password, StringComparer.OrdinalIgnoreCase);
                    }
                }
                else
                {
                    string passwordInCapitals = password.ToUpper();
                    foreach (var blackListedItem in blackListedList)
                    {
                        if (_ResetInitResponse.passwordPolicy.blackListCaseSensitive)
                        {
                            if (password.Contains(blackListedItem))
                            {
                                isMatched = true;
                                break;
                            }
                        }
                        else if (passwordInCapitals.Contains(blackListedItem.ToUpper()))
                        {
                            isMatched = true;
                            break;
                        }
                    }
                }

                if (isMatched)
                {
                    UserMessage = "Password contains a restricted word.";
                    return false;
                }
            }

            // Each pattern is compiled on every call, and any match rejects the password without
            // setting a message. An invalid pattern makes the Regex constructor throw
            // ArgumentException; it is logged and skipped, so the remaining patterns still apply.
            var regexList = _ResetInitResponse.passwordPolicy.blackListRegexes;

            if (regexList != null && regexList.Count > 0)
            {
                foreach (var regex in regexList)
                {
                    try
                    {
                        var rgxbL = new Regex(regex);
                        if (rgxbL.IsMatch(password))
                        {
                            return false;
                        }
                    }
                    catch (ArgumentException)
                    {
                        ILog log = new Factory(_pluginSettings).NewLogInstance();
                        log.Error("Error in the Regex from the Password Policy .");
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Requires minCharSetLabel, which ShowUpdatePasswordDialog creates. The text matches the
        /// one built there so that updates stay consistent.
        /// </summary>
        private void SetMinCharSetLabelContent(int achievedCharSets)
        {
            if (_ResetInitResponse.passwordPolicy.charSets != null)
            {
                minCharSetLabel.Content = $"Your new password MUST meet {_ResetInitResponse.passwordPolicy.requiredCharSets} of the following ({achievedCharSets}/{_ResetInitResponse.passwordPolicy.requiredCharSets} met)";
            }
            else
            {
                minCharSetLabel.Content = "Contain at least 1 of each of the following";
            }
        }

        /// <summary>
        /// Builds the challenge-question step: a header, then a label and a masked answer box for
        /// each question. Returns false only with no step-one response. A failed response or
        /// missing questions shows a message, disables Next and returns true without setting step
        /// 1.
        /// </summary>
        public bool ShowAuthChallengeDialog()
        {
            _TextBoxList.Clear();
            _PassBoxList.Clear();

            UIStackPanel.Children.Clear();
            // Raises the panel to z-index 2; ShowCompleteDialog lowers it back to 0.
            Panel.SetZIndex(UIStackPanel, 2);
            if(_AuthnStepOneResponse == null)
            {
                return false;
            }

            if (_AuthnStepOneResponse == null || !_AuthnStepOneResponse.Success)
            {
                ShowUserMessage(_AuthnStepOneResponse.error.message);
                NextButton.IsEnabled = false;
                Factory factory = new Factory(_pluginSettings);
                ILog log = factory.NewLogInstance();
                log.Error(_AuthnStepOneResponse.error.message);
                return true;
            }

            UIStackPanel.Children.Add(BuildHeaderLabel("Answer Your Challenge Questions"));

            var challengeQuestions = _AuthnStepOneResponse.step.challengeQuestions;

            if (challengeQuestions == null)
            {
                ShowUserMessage("Account Error. Please contact your systems administrator.");
                NextButton.IsEnabled = false;
                return true;
            }
            // Next is disabled for every question added; only the answer handlers re-enable it.
            foreach (var challengeQuestion in challengeQuestions)
            {
                NextButton.IsEnabled = false;
                var placeholder = "Enter your answer";

                var questionGrid = new Grid();
                questionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80, GridUnitType.Star) });
                questionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Star) });
                questionGrid.Width = forgotpassword_controls_width;

                var lbl = BuildLabel(challengeQuestion);
                Grid.SetColumn(lbl, 0);
                Grid.SetRow(lbl, 0);
                questionGrid.Children.Add(lbl);

                UIStackPanel.Children.Add(questionGrid);
                var pwd = BuildPassBox(challengeQuestion, placeholder, UIStackPanel);
                // A placeholder-valued or empty answer in any box keeps Next disabled, so every
                // answer handler rechecks all boxes, not just its own.
                pwd.PasswordChanged += delegate (object sender, RoutedEventArgs e)
                {
                    if (_PassBoxList.Count > 0 && _PassBoxList.Any(x =>( string.IsNullOrEmpty(x.Password)|| x.Password.Equals(placeholder))))
                        NextButton.IsEnabled = false;
                    else
                        NextButton.IsEnabled = true;
                };

                _PassBoxList.Add(pwd);
                
            }
            _CurrentStep = 1;
            return true;
        }

        public bool ShowPingmeDialog()
        {
            return CommonShowDialog(AuthenticationType.pingme);
        }

        /// <summary>
        /// Shows the final message and sets step 3. Returns false without a reset-init response. It
        /// also marks isforgotcomplete in the session.
        /// </summary>
        public bool ShowCompleteDialog()
        {
            _TextBoxList.Clear();
            _PassBoxList.Clear();
            
            UIStackPanel.Children.Clear();
            if (_ResetInitResponse == null)
            {
                return false;
            }

            Panel.SetZIndex(UIStackPanel, 0);

            UIStackPanel.Children.Add(BuildHeaderLabel(COMPLETE_DIALOG_HEADER));
            // Expired-password and session-change flows also raise
            // IS_PASSWORD_EXPIRED_PROCESS_COMPLETED in the shared Utilities flags.
            if (RapidIdentityAPI.Utilities.IS_PASSWORD_EXPIRED_PROCESS || RapidIdentityAPI.Utilities.IS_SESSION_CHANGE_PASSWORD)
            {
                UIStackPanel.Children.Add(BuildLabel("Your Password has been changed !"));
                UIStackPanel.Children.Add(BuildLabel("Password updates may take time to sync across all systems."));
                RapidIdentityAPI.Utilities.IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = true;
            }
            else
            {
                UIStackPanel.Children.Add(BuildLabel("Password changed successfully !"));
                UIStackPanel.Children.Add(BuildLabel("Password updates may take time to sync across all systems."));
            }

            _CurrentStep = 3;
            _user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", true);
            return true;
        }

        /// <summary>
        /// The label is a focusable tab stop with its automation name set to the caption, so
        /// keyboard and assistive-technology users can reach each rule line.
        /// </summary>
        private Label BuildLabel(string caption)
        {
            var lbl = new Label
            {
                Foreground = Brushes.Black,
                FontSize = 12,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Content = caption,
                Width = forgotpassword_controls_width,
                Height = 25,
                Margin = new Thickness(0, 0, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Focusable = true
            };
            lbl.SetValue(Control.IsTabStopProperty, true);
            AutomationProperties.SetName(lbl, caption);
            return lbl;
        }

        private Label BuildHeaderLabel(string caption)
        {
            var lbl = new Label
            {
                Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73)), // Dark Blue
                FontSize = 18,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Content = caption,
                Width = forgotpassword_controls_width,
                Height = 52,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Focusable = true
            };
            lbl.SetValue(Control.IsTabStopProperty, true);
            AutomationProperties.SetName(lbl, caption);
            return lbl;
        }

        private Label BuildUserLabel(string caption)
        {
            return new Label
            {
                Foreground = Brushes.DarkGreen,
                FontSize = 16,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Content = caption,
                Width = forgotpassword_controls_width,
                Height = 32,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
        }

        /// <summary>
        /// Imitates a placeholder: the placeholder text shows in grey, is cleared on focus and is
        /// restored on leaving when empty. Callers must treat text equal to the placeholder as
        /// empty.
        /// </summary>
        private TextBox BuildTextBox(string tag, string placeHolder)
        {
            var myTextBox = new TextBox();
            myTextBox.Tag = tag;
            myTextBox.Foreground = Brushes.LightGray;
            myTextBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73));  // Dark Blue
            myTextBox.FontSize = 18;
            myTextBox.Background = Brushes.Transparent;
            myTextBox.FontFamily = new FontFamily("Roboto");
            myTextBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            myTextBox.Padding = new Thickness(5);
            myTextBox.Text = placeHolder;
            myTextBox.Width = forgotpassword_controls_width;
            myTextBox.Height = 32;
            myTextBox.Margin = new Thickness(0, 0, 0, 12);
            myTextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            myTextBox.LostFocus += delegate (object sender, RoutedEventArgs e)
            {
                if (myTextBox.Text.Equals(placeHolder) || myTextBox.Text.Equals(string.Empty))
                {
                    myTextBox.Text = placeHolder;
                    myTextBox.Foreground = Brushes.LightGray;
                }
            };
            myTextBox.GotFocus += delegate (object sender, RoutedEventArgs e)
            {
                if (myTextBox.Text.Equals(placeHolder))
                {
                    myTextBox.Text = "";
                    myTextBox.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73));  // Dark Blue
                }
            };

            return myTextBox;
        }

        /// <summary>
        /// Stacks three controls in one grid cell: a hidden PasswordBox, a TextBox that shows the
        /// placeholder or revealed text, and a 20-unit eye icon. Only the PasswordBox is returned;
        /// the grid is appended to the given panel. The TextBox starts visible, and focusing it
        /// swaps in the PasswordBox.
        /// </summary>
        private PasswordBox BuildPassBox(string tag, string placeHolder, StackPanel panel)
        {
            PasswordBox myPassBox = null;
            TextBox myTextBox = null;
            Image myImage = new Image();
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100, GridUnitType.Star) });

            myTextBox = new TextBox();
            myTextBox.Foreground = Brushes.LightGray;
            myTextBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73));  // Dark Blue
            myTextBox.FontSize = 18;
            myTextBox.Background = Brushes.Transparent;
            myTextBox.FontFamily = new FontFamily("Roboto");
            myTextBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            myTextBox.Padding = new Thickness(5);
            myTextBox.Text = placeHolder;
            myTextBox.Width = forgotpassword_controls_width;
            myTextBox.Height = 32;
            myTextBox.Margin = new Thickness(0, 0, 0, 12);
            myTextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // While the text is masked, focus is passed to the PasswordBox. While revealed, the
            // TextBox keeps focus and keeps showing the password.
            myTextBox.GotFocus += delegate (object sender, RoutedEventArgs e)
            {
                if (_IsPasswordVisible)
                {
                    myTextBox.Visibility = Visibility.Hidden;
                    myPassBox.Visibility = Visibility.Visible;
                    myPassBox.Focus();
                }
            };

            // Any key released in the revealed TextBox conceals the password and resets the text
            // to the placeholder. Edits typed there are discarded, and the PasswordBox keeps the
            // real value.
            myTextBox.KeyUp += delegate (object sender, KeyEventArgs e)
            {
                ConcealPassword(myPassBox, myTextBox);
                myTextBox.Text = placeHolder;
            };

            myPassBox = new PasswordBox();
            myPassBox.Tag = tag;
            myPassBox.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73)); // Dark Blue
            myPassBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73));  // Dark Blue
            myPassBox.FontSize = 18;
            myPassBox.Background = Brushes.Transparent;
            myPassBox.FontFamily = new FontFamily("Roboto");
            myPassBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            myPassBox.Padding = new Thickness(5);
            myPassBox.Width = forgotpassword_controls_width;
            myPassBox.Height = 32;
            myPassBox.Visibility = Visibility.Hidden;
            myPassBox.Margin = new Thickness(0, 0, 0, 12);
            myPassBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            myPassBox.LostFocus += delegate (object sender, RoutedEventArgs e)
            {
                if (myPassBox.Password.Equals(string.Empty))
                {
                    myTextBox.Visibility = Visibility.Visible;
                    myPassBox.Visibility = Visibility.Hidden;
                }
            };
            // Reads live keyboard state rather than e.Key, so holding either Alt key together with
            // F8 reveals the password. Handled stops the key from being processed further.
            myPassBox.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt)
                || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    if (Keyboard.IsKeyDown(Key.F8))
                    {
                        e.Handled = true;
                        RevealPassword(myPassBox, myTextBox);
                    }
                }
            };
            // The eye icon shows only while the password has text.
            myPassBox.PasswordChanged += delegate (object sender, RoutedEventArgs e)
            {
                if (!myPassBox.Password.Equals(string.Empty))
                {
                    myImage.Visibility = Visibility.Visible;
                }
                else
                {
                    myImage.Visibility = Visibility.Hidden;
                }
            };

            myImage.Tag = tag;
            myImage.VerticalAlignment = VerticalAlignment.Top;
            myImage.Width = 20;
            myImage.Height = 20;
            myImage.Visibility = Visibility.Hidden;
            // A left margin of 360 places the 20-wide icon at 360 to 380, inside the 392-wide box;
            // a top margin of 7 centres it in the 32-high box.
            myImage.Margin = new Thickness(360, 7, 0, 0);
            BitmapImage eyeBitmap = new BitmapImage();
            eyeBitmap.BeginInit();
            eyeBitmap.UriSource = new Uri("Assets\\EyeIcon.png", UriKind.Relative);
            eyeBitmap.EndInit();
            myImage.Source = eyeBitmap;

            // Press-and-hold reveal: pressing shows the text, while releasing or moving off the
            // icon conceals it and restores the placeholder.
            myImage.MouseDown += delegate (object sender, MouseButtonEventArgs e)
            {
                RevealPassword(myPassBox, myTextBox);
            };
            myImage.MouseUp += delegate (object sender, MouseButtonEventArgs e)
            {
                ConcealPassword(myPassBox, myTextBox);
                myTextBox.Text = placeHolder;
            };
            myImage.MouseLeave += delegate (object sender, MouseEventArgs e)
            {
                ConcealPassword(myPassBox, myTextBox);
                myTextBox.Text = placeHolder;
            };

            Grid.SetColumn(myPassBox, 0);
            Grid.SetRow(myPassBox, 0);
            Grid.SetColumn(myTextBox, 0);
            Grid.SetRow(myTextBox, 0);
            Grid.SetColumn(myImage, 0);
            Grid.SetRow(myImage, 0);
            
            // Later children draw on top, so the icon sits over the TextBox, which sits over the
            // PasswordBox. Visibility toggling decides which box is seen.
            grid.Children.Add(myPassBox);
            grid.Children.Add(myTextBox);
            grid.Children.Add(myImage);
            panel.Children.Add(grid);

            return myPassBox;
        }

        /// <summary>
        /// Does nothing for an empty password. It copies the plaintext into the TextBox with the
        /// caret at the end and clears _IsPasswordVisible, so the TextBox GotFocus handler does not
        /// swap straight back.
        /// </summary>
        private void RevealPassword(PasswordBox myPassBox, TextBox myTextBox)
        {
            if (myPassBox.Password.Length > 0)
            {
                _IsPasswordVisible = false;
                myPassBox.Visibility = Visibility.Hidden;
                myTextBox.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x1F, 0x54, 0x73)); // Dark Blue
                myTextBox.Text = myPassBox.Password;
                myTextBox.Visibility = Visibility.Visible;
                myTextBox.Select(myTextBox.Text.Length, 0);
                myTextBox.Focus();
            }

        }

        /// <summary>
        /// Reverses RevealPassword, but the TextBox still holds the revealed text until the caller
        /// resets it to the placeholder, as every caller here does.
        /// </summary>
        private void ConcealPassword(PasswordBox myPassBox, TextBox myTextBox)
        {
            if (myPassBox.Password.Length > 0)
            {
                myPassBox.Visibility = Visibility.Visible;
                myPassBox.Focus();
                myTextBox.Foreground = Brushes.LightGray;
                myTextBox.Visibility = Visibility.Hidden;
                _IsPasswordVisible = true;
            }
        }

        /// <summary>
        /// Returns false after closing the window, which makes the timer handler stop the
        /// inactivity timer.
        /// </summary>
        private bool OnInactivityTimerTick()
        {
            if (WinAPI.GetMillisecondsSinceUserInput() / 1000 >= TIMEOUT_TIME)
            {
                Factory factory = new Factory(_pluginSettings);
                ILog log = factory.NewLogInstance();
                log.Debug("auto-canceling dialog due to inactivity");
                UIWindow.Close();

                return false;
            }

            return true;
        }

        #endregion Overrides

        #region Privates
        /// <summary>
        /// setZOrderTimer fires once, one second after start, and stops itself on its first tick.
        /// tickNumber is per instance, so each dialog's first tick moves the windows. The window-position calls below make this dialog topmost and push LogonUI to
        /// the bottom without activating it. A handle of 0 skips the matching call.
        /// </summary>
        protected override void CreateCommandButtons()
        {
            DispatcherTimer setZOrderTimer = new DispatcherTimer();
            setZOrderTimer.Tick += new EventHandler(delegate (object sender, EventArgs e)
            {
                tickNumber++;
                if (tickNumber <= 1)
                {
                    ILog log = new Factory((Dictionary<string, string>)null).NewLogInstance();
                    if (LogonUIWindowHandle != 0)
                    {
                        log.Debug(string.Format("LogonUIWindowHandle = {0}", LogonUIWindowHandle));
                        if (UIWindowHandle != 0)
                        {
                            log.Debug(string.Format("UIWindowHandle = {0}", UIWindowHandle));
                            log.Debug(string.Format("Setting {0} to topmost and activating", UIWindowHandle));
                            SetWindowPos(
                                (IntPtr)UIWindowHandle,
                                (IntPtr)HWND_TOPMOST,
                                0, 0, 0, 0,
                                SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE);
                        }
                        log.Debug(string.Format("Setting {0} to bottom and NOT activating", LogonUIWindowHandle));
                        SetWindowPos(
                            (IntPtr)LogonUIWindowHandle,
                            (IntPtr)HWND_BOTTOM,
                            0, 0, 0, 0,
                            SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOACTIVATE);

                    }
                }
                setZOrderTimer.Stop();
            });
            setZOrderTimer.Interval = TimeSpan.FromSeconds(1);
            setZOrderTimer.Start();

            // Polls once per second for the whole life of the dialog. Callers can pause and resume
            // it through StopInactivityTimer and StartInactivityTimer.
            inactivityTimer = new DispatcherTimer();
            inactivityTimer.Tick += new EventHandler(delegate (object sender, EventArgs e)
            {
                if (!OnInactivityTimerTick())
                {
                    StopInactivityTimer();
                }
            });
            inactivityTimer.Interval = TimeSpan.FromSeconds(1);
            inactivityTimer.Start();


        }

        public void StopInactivityTimer()
        {
            if (inactivityTimer.IsEnabled)
                inactivityTimer.Stop();
        }

        public void StartInactivityTimer()
        {
            if (!inactivityTimer.IsEnabled)
                inactivityTimer.Start();
        }

        /// <summary>
        /// Stops only the inactivity timer; the z-order timer stops itself after its first tick.
        /// </summary>
        public void Dispose()
        {
            StopInactivityTimer();
        }

        //HandlePortalChallenge.
        private bool HandlePortalChallenge()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HandleSMS()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }

        //HandleEmail.
        private bool HandleEmail()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Falls back to the session recoverytoken when the field is still empty.
        /// </summary>
        private bool HandleDuo()
        {
            if (string.IsNullOrWhiteSpace(recoveryToken))
            {
                recoveryToken = _user.SessionAccount.GetSettingAsString("useridentity", "recoverytoken");
            }

            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// On failure, shows a message, reruns the pingme dialog and calls NextStep again, which
        /// returns here while the step is 1 and AuthType is pingme. Each retry nests one call
        /// deeper, until success or until the dialog returns false.
        /// </summary>
        private bool HandlePingme()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (!stepTwoResponse.Success)
            {
                MessageBox.Show("Authentication Failed.");
                if (ShowPingmeDialog() == false)
                {
                    NextButton.IsEnabled = false;
                    return false;
                }
                return NextStep(NextButton);
            }

            var resetInitResponse = ForgotResetInit();

            if (resetInitResponse.Success)
            {
                return true;
            }

            return false;
        }

        private bool HandleTotp()
        {
            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// In a password-change flow with ispasswordpolicyrecover set, returns true without
        /// contacting the server.
        /// </summary>
        private bool HandleReset()
        {
            bool isResetPolicy = User.SessionAccount.GetSettingAsBool("useridentity", "ispasswordpolicyrecover");

            if(User.IsPasswordChange == true && isResetPolicy)
                return true;

            var stepTwoResponse = ForgotAuthnStepTwo(recoveryToken);

            if (stepTwoResponse.Success)
            {
                var resetInitResponse = ForgotResetInit();

                if (resetInitResponse.Success)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hides the panel while it works. Expired-password or session-change flows for non-local
        /// accounts with a non-empty password only store LOCAL_PWD_NEW and go straight to the
        /// complete dialog. All other cases test and then update the password on a worker thread,
        /// while the UI thread pumps events until waitingForServer clears.
        /// </summary>
        private bool UpdatePassword()
        {
            Factory factory = new Factory("Server.configuration");
            factory.CurrentConfiguration();
            ILog log = factory.NewLogInstance();
            // Every branch below clears this flag; the wait loop further down spins until it does.
            waitingForServer = true;

            var processesByName = Process.GetProcessesByName("Narrator");
            if (processesByName.Length != 0)
            {
                SpeechSynthesizer synth = new SpeechSynthesizer();
                synth.Speak("Processing your request");
            }

            UIStackPanel.Visibility = Visibility.Collapsed;

            bool VerificationResult = false;

            if (RapidIdentityAPI.Utilities.IS_PASSWORD_EXPIRED_PROCESS || RapidIdentityAPI.Utilities.IS_SESSION_CHANGE_PASSWORD)
            {
                if (!string.IsNullOrEmpty(_Password.Password))
                {
                    if (!RapidIdentityAPI.Utilities.IS_LOCALACCOUNT)
                    {
                        log.Debug("UpdatePassword: for AD user");
                        VerificationResult = true;
                        waitingForServer = false;
                        RapidIdentityAPI.Utilities.LOCAL_PWD_NEW = _Password.Password;

                        UIStackPanel.Visibility = Visibility.Visible;
                        NextButton.Content = "Done";
                        ShowCompleteDialog();
                        return VerificationResult;
                    }
                }
                else
                {
                    // An empty password still falls through to the worker task, which sees it
                    // empty and fails again.
                    VerificationResult = false;
                    waitingForServer = false;
                }
            }

            // ForgotPasswordUpdate runs only after ForgotPasswordTest succeeds, with a 100 ms
            // pause after each call. Server details from a failed test are shown and recorded in
            // isErrorDetail.
            Task.Run(async () =>
            {
                if (!string.IsNullOrEmpty(_Password.Password))
                {
                    var passwordTestResponse = ForgotPasswordTest(_Password.Password);
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                    if (passwordTestResponse.Success)
                    {
                        var response = ForgotPasswordUpdate(_Password.Password);
                        await Task.Delay(TimeSpan.FromMilliseconds(100));
                        if (response.Success)
                        {
                            waitingForServer = false;
                            VerificationResult = true;
                        }
                        else
                        {
                            waitingForServer = false;
                            VerificationResult = false;
                        }
                    }
                    else
                    {
                        waitingForServer = false;
                        VerificationResult = false;
                        if (passwordTestResponse.details != null)
                        {
                            ShowUserMessage(passwordTestResponse.details);
                            isErrorDetail = true;
                        }
                        else
                        {
                            isErrorDetail = false;
                        }
                    }
                }
                else
                {
                    VerificationResult = false;
                    waitingForServer = false;
                }
            });
            // Each pass pumps pending UI messages and then sleeps 100 ms, so the result is seen up
            // to about 100 ms after the worker finishes.
            while (waitingForServer)
            {
                DoEvents();

                Thread.Sleep(100);
            }

            // Success records the new password as both LOCAL_PWD_NEW and LOCAL_PWD_Latest_OLD.
            // Failure rebuilds the update dialog and adds "Invalid Password" only when the server
            // gave no details.
            if (VerificationResult)
            {
                RapidIdentityAPI.Utilities.LOCAL_PWD_NEW = _Password.Password;
                RapidIdentityAPI.Utilities.LOCAL_PWD_Latest_OLD = _Password.Password;
                UIStackPanel.Visibility = Visibility.Visible;
                NextButton.Content = "Done";
                ShowCompleteDialog();
            }
            else
            {
                if (!isErrorDetail && !VerificationResult)
                {
                    ShowUserMessage("Invalid Password");
                    ShowUpdatePasswordDialog();

                }
                else
                {
                    UIStackPanel.Visibility = Visibility.Visible;
                    ShowUpdatePasswordDialog();
                }
            }

            return VerificationResult;
        }

        public WVCDialogResult ShowMFADialog()
        {
            return MFAShowDialog(AuthenticationType.MFA);
        }
       
        /// <summary>
        /// The recovery token is loaded here only when the MFA dialog returns NEXT; after OK the
        /// reset step reads it from the session.
        /// </summary>
        public WVCDialogResult MFAShowDialog(AuthenticationType type)
        {
            // Only a NEXT result reloads recoveryToken; any other result leaves the field
            // unchanged.
            WVCDialogResult result = GetMFAPluginClass(_pluginSettings);
            if (result == WVCDialogResult.NEXT)
            {
                recoveryToken = _user.SessionAccount.GetSettingAsString("useridentity", "recoverytoken");
            }
            return result;
        }

        public bool ShowOTPDialog()
        {
            return CommonShowDialog(AuthenticationType.totp);
        }

        public bool ShowPictographDialog()
        {
            return CommonShowDialog(AuthenticationType.pictograph);
        }

        public bool ShowSMSDialog()
        {
            return CommonShowDialog(AuthenticationType.sms);
        }

        public bool ShowEmailDialog()
        {
            return CommonShowDialog(AuthenticationType.email);
        }

        public bool ShowDuoDialog()
        {
            return CommonShowDialog(AuthenticationType.duo);
        }

        public bool ShowPortalChallangeDialog()
        {
            return CommonShowDialog(AuthenticationType.portalchallenge);
        }

        public bool ShowUserAgreement()
        {
            return AuthenticateByUserAgreement();
        }

        /// <summary>
        /// Returns the error text only when the step-one response is marked successful and still
        /// carries an error. Otherwise it returns an empty string.
        /// </summary>
        public string HandleError()
        {
            string strError = string.Empty;
            IFactory f = new Factory(_pluginSettings);
            if (_AuthnStepOneResponse != null && _AuthnStepOneResponse.Success)
            {
                if (_AuthnStepOneResponse.error != null)
                {
                    strError = _AuthnStepOneResponse.error.message;
                    f.NewLogInstance().Error(_AuthnStepOneResponse.error.message);
                }
            }
            return strError;
        }

        /// <summary>
        /// Restores MFA_Authtype from the session and, for MFA types other than the three excluded
        /// ones, runs CommonShowDialog for it. CommonShowDialog calls back here after each
        /// successful plugin run. Any exception, such as Enum.Parse on an empty setting, is
        /// swallowed. The finally block always clears mfapasswordrecover and mfaauthtype.
        /// </summary>
        public void CommanShowDialogMFA()
        {
            try
            {
                var mfatype = _user.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype");
                var restoreMFATypeEnum = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), mfatype);

                MFA_Authtype = restoreMFATypeEnum;

                if (IsMFA == true && restoreMFATypeEnum != AuthenticationType.AzureCIBA && restoreMFATypeEnum != AuthenticationType.resetpassword && restoreMFATypeEnum != AuthenticationType.Whatsapp)
                {
                    CommonShowDialog(restoreMFATypeEnum);
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                _user.SessionAccount.SetSettingAsBool("useridentity", "mfapasswordrecover", false);
                _user.SessionAccount.SetSettingAsString("useridentity", "mfaauthtype", "");
            }
        }

        /// <summary>
        /// Sets step 1 and restores MFA_Authtype. Unlike CommanShowDialogMFA, a missing or
        /// unparsable mfaauthtype throws from here.
        /// </summary>
        public void setStep()
        {
            _CurrentStep = 1;

            var mfatype = _user.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype");
            var restoreMFATypeEnum = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), mfatype);

            MFA_Authtype = restoreMFATypeEnum;
        }
        
        /// <summary>
        /// Returns false with no step-one response, and returns true with an error shown when step
        /// one failed. Otherwise it runs the plugin for the type. A result of 0 chains the MFA
        /// dialog, sets step 1 and returns true; any other result returns false.
        /// </summary>
        public bool CommonShowDialog(AuthenticationType type)
        {
           
            IFactory factory = new Factory(_pluginSettings);
            
            if (_AuthnStepOneResponse == null)
            {
                return false;
            }

            if (!_AuthnStepOneResponse.Success)
            {
                ShowUserMessage(_AuthnStepOneResponse.error.message);
                NextButton.IsEnabled = false;
                ILog log = factory.NewLogInstance();
                log.Error(_AuthnStepOneResponse.error.message);
                return true;
            }

            IAuthPlugin plugin = GetPluginClass(factory, type).CreateInstance(DisplayPlatform, factory);
            int result = -1;

            plugin.Initialize(_pluginSettings, _callback);
            try
            {
                _user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", _AuthnStepOneResponse.id);
                // Challenge data is written only outside MFA, but the finally block clears it
                // either way.
                if (type == AuthenticationType.pictograph && !IsMFA)
                {
                    _user.SessionAccount.SetSettingAsString("useridentity", "challenges", JsonConvert.SerializeObject(_AuthnStepOneResponse.step.challenges));
                }

                if (type == AuthenticationType.portalchallenge && !IsMFA)
                {
                    _user.SessionAccount.SetSettingAsString("useridentity", "type", _AuthnStepOneResponse.type);
                    _user.SessionAccount.SetSettingAsString("useridentity", "steptype", _AuthnStepOneResponse.step.type);
                    _user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", JsonConvert.SerializeObject(_AuthnStepOneResponse.step.challengeQuestions));
                  
                }

                result = plugin.AuthenticateUser(_user);
            }
            finally
            {
                plugin.UnInitialize();

                // The token must be read before the session copy is cleared two lines later, or
                // the field would receive an empty string.
                recoveryToken = _user.SessionAccount.GetSettingAsString("useridentity", "recoverytoken");
                if (type == AuthenticationType.pictograph)
                {
                    _user.SessionAccount.SetSettingAsString("useridentity", "challenges", "");
                }
                if (type == AuthenticationType.portalchallenge)
                {
                    _user.SessionAccount.SetSettingAsString("useridentity", "challangequestions", "");
                }

                _user.SessionAccount.SetSettingAsString("useridentity", "passwordrecoveryid", "");
                _user.SessionAccount.SetSettingAsString("useridentity", "recoverytoken", "");
            }
            if (result == 0)
            {
                CommanShowDialogMFA();
                _CurrentStep = 1;
                return true;
            }

            return false;
        }
        #endregion Privates

        #region AuthZero_Integration

        /// <summary>
        /// Returns true at once when no policy agreement is requested. Otherwise it configures the
        /// agreement from session settings and runs it as a plugin; a result of 0 means accepted.
        /// </summary>
        private bool AuthenticateByUserAgreement()
        {

            if (!_user.SessionAccount.GetSettingAsBool("useridentity", "isforgotpolicyagreement"))
                return true;

            var strUseragreementid = _user.SessionAccount.GetSettingAsString("useridentity", "useragreementid");
            var showAgreementEveryTime = _user.SessionAccount.GetSettingAsBool("useridentity", "useragreementeverytime");

            IFactory factory = new Factory(_pluginSettings);

            var useragreement = factory.NewAuthAgreement();
            useragreement.AgreementClassName = "ZALNERO.Auth.Agreement.dll;ZALNERO.Auth.Agreement.MainWindow";
            useragreement.Enabled = true;
            useragreement.ShowUserAgreementEveryTime = showAgreementEveryTime;
            useragreement.UserAgreementId = strUseragreementid;

            // DisplayPlatform stays "CP" after this method, so later plugin creations in this
            // instance use it too.
            DisplayPlatform = "CP";

            IAuthPlugin plugin = useragreement.CreateInstance(DisplayPlatform, factory);

            int result = -1;

            plugin.Initialize(_pluginSettings, _callback);
            try
            {
                result = plugin.AuthenticateUser(_user);
            }
            finally
            {
                // Clearing the agreement settings makes the next call skip the agreement unless
                // they are set again. Enum.Parse here throws from finally if mfaauthtype is empty
                // or unknown.
                plugin.UnInitialize();

                _user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", "");
                _user.SessionAccount.SetSettingAsString("useridentity", "forgotpolicyagreementtype", "");
                _user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", false);
                _user.SessionAccount.SetSettingAsBool("useridentity", "isforgotpolicyagreement", false);
                recoveryToken = _user.SessionAccount.GetSettingAsString("useridentity", "recoverytoken");
                var mfatype = _user.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype");
                var restoreMFATypeEnum = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), mfatype);

                MFA_Authtype = restoreMFATypeEnum;
            }

            if (result == 0)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
