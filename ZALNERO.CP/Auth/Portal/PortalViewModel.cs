/*
 * Drives the challenge-question step for the portal window. It fetches questions through the
 * portal API, builds one masked answer field per question into the supplied stack panel, and
 * verifies answers through either the normal challenge call or the password-recovery call. The
 * Next button stays disabled until every answer box holds text. A one-second timer started in
 * CreateCommandButtons checks user activity and cancels the attempt when the check fails;
 * DisableForcedActivityTimer stops it and marks a recovery flow complete. Reveal and conceal
 * helpers swap each password box with an overlaid text box, coordinated through one shared flag.
 */
using ZALNERO.Forgot;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZALNERO.Auth.Portal.CP
{
    class PortalViewModel : PortalViewModelBase, IDisposable
    {
        /// <summary>
        /// Created in CreateCommandButtons; DisableForcedActivityTimer reads it, so that method
        /// must run afterwards.
        /// </summary>
        private DispatcherTimer forceActivityTimer;
        private IFactory factory;
        private IRapidIdentityAPI server;
        /// <summary>
        /// Assigned by GetChallengeQuestions and VerifyChallengePasswordRecovery. VerifyChallenge
        /// relies on an earlier GetChallengeQuestions call having set it.
        /// </summary>
        private IPortalAPI API;
        /// <summary>
        /// These three are set by MainWindow before ShowAuthChallengeDialog, which adds controls to
        /// UIStackPanel and toggles NextButton.
        /// </summary>
        public Button NextButton { get; set; }
        public StackPanel UIStackPanel { get; set; }
        public ResourceDictionary Resources { get; set; }

        public List<TextBox> _TextBoxList = new List<TextBox>();
        /// <summary>
        /// Holds one PasswordBox per question from the most recent ShowAuthChallengeDialog call;
        /// the Next-button check scans all of them.
        /// </summary>
        public List<PasswordBox> _PassBoxList = new List<PasswordBox>();
        /// <summary>
        /// True while answers are masked. RevealPassword clears it so the text box can keep focus
        /// without handing it back to the password box. A single flag is shared by every answer
        /// field.
        /// </summary>
        private bool _IsPasswordVisible = true;

        public void Dispose()
        {
            DisableForcedActivityTimer();
        }
        public void DisableForcedActivityTimer()
        {
            // In the password-recovery flow, records isforgotcomplete in the session's
            // useridentity settings before the timer is stopped.
            if (!string.IsNullOrWhiteSpace(PasswordRecoverid))
            {                
                _user.SessionAccount.SetSettingAsBool(
                    "useridentity",
                    "isforgotcomplete",
                    true);
            }

            if (forceActivityTimer.IsEnabled)
            {
                forceActivityTimer.Stop();
            }
        }

        /// <summary>
        /// Auth failures show the message on its own, with null shown as empty text; other errors
        /// get a server-unavailable prefix.
        /// </summary>
        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            if (AuthFailedError)
            {
                MessageBox.Show(error != null ? error : "");
                return;
            }
            MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + error);
        }

        protected override void CreateCommandButtons()
        {
            forceActivityTimer = new DispatcherTimer();
            // Every second, if the activity check fails, the OK path runs first and the result is
            // then overwritten with Cancelled, so an inactive session ends as cancelled whatever
            // OK set. The timer then stops, so this happens only once.
            forceActivityTimer.Tick += delegate
            {
                // make sure user is still active
                if (!WinAPI.OnForcerActivityTimerTick(_pluginSettings))
                {
                    OnOKButtonClick();

                    this.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                    forceActivityTimer.Stop();
                }
            };
            forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
            forceActivityTimer.Start();
            OKCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);
        }

        /// <summary>
        /// Stores the settings and callback, creates a fresh server connection and portal API, and
        /// fetches the user's questions into challenge_Question. Returns true only for a non-null
        /// response with success set. Otherwise it shows the no-questions message as an auth error
        /// and marks the result Failed.
        /// </summary>
        public bool GetChallengeQuestions(ISettings pluginSettings, ICallback callback)
        {
            string error = "No challenge questions for " + User.UserDisplayName;
            _pluginSettings = pluginSettings;
            _callback = callback;

            factory = new Factory(_pluginSettings);
            server = factory.NewServerInstance();
            server.Initialize(_pluginSettings);
            API = server.GetPortalAPI() as IPortalAPI;

            challenge_Question = API.GetChallengeQuestions(this._user, pluginSettings);
            if (challenge_Question != null && challenge_Question.success)
            {
                return true;
            }
            else
            {
                ShowErrorToUser(error, true);
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                return false;
            }
        }

        /// <summary>
        /// Returns false without a server call for a null or empty list; otherwise returns the
        /// API's verdict.
        /// </summary>
        public bool VerifyChallenge(List<QuestionsAndAnswer> challenges)
        {
            bool result = false;
            if (challenges != null && challenges.Count > 0)
            {
                if (API.VerifyChallengeResponse(_user, challenges, _pluginSettings)==true)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds its own server and API from the plugin settings already held, so it does not need
        /// GetChallengeQuestions to run first. A null request yields false without calling the API.
        /// The recovery base URL and client come from static ForgotViewModelBase members.
        /// </summary>
        public bool VerifyChallengePasswordRecovery(ForgotAuthnStepTwoRequest request)
        {
            bool result = false;
            factory = new Factory(_pluginSettings);
            server = factory.NewServerInstance();
            server.Initialize(_pluginSettings);
            API = server.GetPortalAPI() as IPortalAPI;

            if (request != null)
            {
                if (API.VerifyChallangeResponsePasswordRecovery(_user, _pluginSettings, request, ForgotViewModelBase.baseurl, ForgotViewModelBase.client) == true)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Requires OKCommand to be this namespace's OKCommand, as created in CreateCommandButtons;
        /// any other command type makes the cast throw.
        /// </summary>
        protected override void OnButtonStateChange()
        {
            ((ZALNERO.Auth.Portal.CP.OKCommand)this.OKCommand).ChangeCanExecute();
        }

        public bool ShowAuthChallengeDialog()
        {
            // Rebuilds everything on each call: the answer list and panel are emptied so repeated
            // calls do not stack controls. The header label always sits at index 0, and that is
            // the child focused at the end.
            _TextBoxList.Clear();
            _PassBoxList.Clear();
            UIStackPanel.Children.Clear();
            UIStackPanel.Children.Add(BuildHeaderLabel(ProgressIndicatorMsg));

            if (challenge_Question != null && challenge_Question.questions != null && challenge_Question.questions.Count > 0)
            {
                // Each question adds a grid holding its text, then BuildPassBox appends the answer
                // row beneath it.
                foreach (var q in challenge_Question.questions)
                {
                    NextButton.IsEnabled = false;

                    string placeHolder = "Enter your answer";
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(330, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20, GridUnitType.Star) });
                    grid.Width = 392;
                    var txtBlock = BuildQuestionTextBlock(q);
                    Grid.SetColumn(txtBlock, 0);
                    Grid.SetRow(txtBlock, 0);
                    grid.Children.Add(txtBlock);

                    UIStackPanel.Children.Add(grid);
                    var answerBox = BuildPassBox(q, placeHolder, UIStackPanel);
                    // Checks every box, not just the sender, and enables Next only when none is
                    // empty or equal to the placeholder. For example, with two questions, typing
                    // only in the first keeps Next disabled, and filling the second enables it.
                    // Boxes are added to the list after this handler is attached, but the list is
                    // complete by the time the user types.
                    answerBox.PasswordChanged += delegate (Object sender, RoutedEventArgs e)
                    {
                        if (_PassBoxList.Count > 0 && _PassBoxList.Any(x => string.IsNullOrEmpty(x.Password) || x.Password.Equals(placeHolder)))
                        {
                            NextButton.IsEnabled = false;
                            return;
                        }
                        NextButton.IsEnabled = true;
                    };
                    _PassBoxList.Add(answerBox);
                }
            }
            else
            {
                // With no questions, this message replaces the answer fields and Next stays
                // disabled, so the user cannot go on; the method still returns true.
                UserMessage = "No challenge questions for " + User.UserDisplayName;
                NextButton.IsEnabled = false;
            }
            UIStackPanel.Children[0].Focus();
            return true;
        }
        private Label BuildHeaderLabel(string caption)
        {
            var label = new System.Windows.Controls.Label()
            {
                Foreground = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115)),
                FontSize = 18,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = caption,
                Width = 392,
                Height = 52,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Makes the header a focusable tab stop whose UI Automation name is its caption, so it
            // is the first element keyboard focus lands on.
            label.SetValue(System.Windows.Controls.Label.IsTabStopProperty, true);
            System.Windows.Automation.AutomationProperties.SetName(label, caption);
            label.Focusable = true;
            return label;
        }
        private TextBlock BuildQuestionTextBlock(string caption)
        {
            // NaN height lets the block grow with wrapped question text up to 392 wide. The
            // Focusable false set in the initializer is overridden below, leaving the text
            // focusable, a tab stop, and named for UI Automation.
            var textblock = new System.Windows.Controls.TextBlock()
            {
                Foreground = Brushes.Black,
                FontSize = 12,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalAlignment = VerticalAlignment.Center,
                Text = caption,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 392,
                Height = double.NaN,
                Margin = new Thickness(0, 0, 0, 1),
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = System.Windows.TextAlignment.Justify,
            };
            textblock.SetValue(System.Windows.Controls.Label.IsTabStopProperty, true);
            System.Windows.Automation.AutomationProperties.SetName(textblock, caption);
            textblock.Focusable = true;
            return textblock;
        }

        /// <summary>
        /// Stacks three elements in one grid cell: a hidden PasswordBox for the answer, a TextBox
        /// showing the light-gray placeholder (or the answer in clear while revealed), and an eye
        /// image drawn on top near the right edge. The grid is appended to the panel, and the
        /// PasswordBox, tagged with the question, is returned for the caller's list.
        /// </summary>
        private PasswordBox BuildPassBox(string tag, string placeHolder, StackPanel panel)
        {
            // Declared before the boxes are built so each one's handlers can refer to the other.
            // The handlers capture the variables, and events only fire after both have been
            // assigned.
            PasswordBox myPassBox = null;
            TextBox myTextBox = null;
            var myImage = new System.Windows.Controls.Image();
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100, GridUnitType.Star) });

            myTextBox = new TextBox()
            {
                Foreground = Brushes.LightGray,
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115)),
                FontSize = 18,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5),
                Text = placeHolder,
                Width = 392,
                Height = 32,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Focusing the placeholder swaps in the password box, unless the answer is revealed,
            // in which case the text box keeps focus.
            myTextBox.GotFocus += delegate
            {
                if (_IsPasswordVisible)
                {
                    myTextBox.Visibility = Visibility.Hidden;
                    myPassBox.Visibility = Visibility.Visible;
                    myPassBox.Focus();
                }
            };

            // Any key released in the text box masks the answer again and restores the placeholder
            // text, so clear text is never edited directly.
            myTextBox.KeyUp += delegate
            {
                ConcealPassword(myPassBox, myTextBox);
                myTextBox.Text = placeHolder;
            };

            myPassBox = new PasswordBox()
            {
                Tag = tag,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115)),
                FontSize = 18,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Roboto"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5),
                Width = 392,
                Height = 32,
                Visibility = Visibility.Hidden,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Leaving an empty answer shows the placeholder again.
            myPassBox.LostFocus += delegate
            {
                if (myPassBox.Password.Equals(string.Empty))
                {
                    myTextBox.Visibility = Visibility.Visible;
                    myPassBox.Visibility = Visibility.Hidden;
                }
            };
            // Alt+F8, with either Alt key, reveals the answer; marking the event handled stops the
            // key from reaching the box.
            myPassBox.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    if (Keyboard.IsKeyDown(Key.F8))
                    {
                        e.Handled = true;
                        RevealPassword(myPassBox, myTextBox);
                    }
                }
            };

            // The eye icon is shown only while the answer has text.
            myPassBox.PasswordChanged += delegate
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
            // A left margin of 360 inside the 392-wide field places the 20-unit icon near the
            // box's right edge.
            myImage.Margin = new Thickness(360, 7, 0, 0);
            BitmapImage theImageSource = new BitmapImage();
            theImageSource.BeginInit();
            theImageSource.UriSource = new Uri("Assets\\EyeIcon.png", UriKind.Relative);
            theImageSource.EndInit();
            myImage.Source = theImageSource;

            // Pressing the eye shows the answer; releasing the button or moving off the icon masks
            // it again and resets the placeholder.
            myImage.MouseDown += delegate
            {
                RevealPassword(myPassBox, myTextBox);
            };
            myImage.MouseUp += delegate
            {
                ConcealPassword(myPassBox, myTextBox);
                myTextBox.Text = placeHolder;
            };
            myImage.MouseLeave += delegate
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

            // Added in this order so the text box sits above the password box and the image sits
            // above both.
            grid.Children.Add(myPassBox);
            grid.Children.Add(myTextBox);
            grid.Children.Add(myImage);

            panel.Children.Add(grid);
            return myPassBox;
        }
        /// <summary>
        /// Does nothing for an empty answer. The flag is cleared before the text box takes focus so
        /// its GotFocus handler does not send focus back, and the caret is placed at the end of the
        /// copied text.
        /// </summary>
        private void RevealPassword(PasswordBox myPassBox, TextBox myTextBox)
        {
            if (myPassBox.Password.Length > 0)
            {
                _IsPasswordVisible = false;
                myPassBox.Visibility = Visibility.Hidden;
                myTextBox.Foreground = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115));
                myTextBox.Text = myPassBox.Password;
                myTextBox.Visibility = Visibility.Visible;
                myTextBox.Select(myTextBox.Text.Length, 0);
                myTextBox.Focus();
            }
        }
        /// <summary>
        /// Also does nothing for an empty answer; callers reset the placeholder themselves. The
        /// password box is shown and focused before the text box is hidden, and the flag is set
        /// again so a later focus on the placeholder swaps back to the password box.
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
    }
}
