/*
 * Shows a user agreement inside a WinForms web browser hosted in WPF, and records whether the user
 * accepted it. GetUserAgreement fetches the agreement through the server's agreement API, and
 * ShowUserAgreementDialog then renders the title, the body and, when acceptance is required, an
 * HTML checkbox into webGrid. That checkbox's clicks toggle NextButton and the Accepted field, and
 * VerifyUserAgreement later reports the choice back through the same API. A forced-activity timer
 * started with the command buttons can cancel the flow on its own, and Dispose stops it.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNERO.Forgot;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ZALNERO.Auth.Agreement.CP
{
    internal class AgreementViewModel : AgreementViewModelBase, IDisposable
    {
        /// <summary>
        /// HTML fragment appended after the agreement body in BuildWebBrowser; it stays empty
        /// unless ShowUserAgreementDialog finds that acceptance is required.
        /// </summary>
        public string UICheckbox = string.Empty;

        /// <summary>
        /// Replaced by the WPF checkbox that BuildCheckBox creates; that checkbox enables
        /// NextButton but never changes Accepted.
        /// </summary>
        public CheckBox _CheckBox = new CheckBox();

        public Grid webGrid { get; set; }

        public Button NextButton { get; set; }

        public StackPanel UIStackPanel { get; set; }

        public ResourceDictionary Resources { get; set; }

        /// <summary>
        /// Set only by CheckBoxChecked and CheckBoxUnChecked, which the HTML checkbox's click
        /// handler calls.
        /// </summary>
        public bool Accepted;

        /// <summary>
        /// Created in CreateCommandButtons, so DisableForcedActivityTimer expects that method to
        /// have run first.
        /// </summary>
        private DispatcherTimer forceActivityTimer;

        private IFactory factory;

        private IRapidIdentityAPI server;

        private IAgreementAPI API;

        public void Dispose()
        {
            DisableForcedActivityTimer();
        }

        public void DisableForcedActivityTimer()
        {
            if (forceActivityTimer.IsEnabled)
            {
                forceActivityTimer.Stop();
            }
        }

        protected override void CreateCommandButtons()
        {
            // Ticks once a second until WinAPI.OnForcerActivityTimerTick returns false with the
            // current plugin settings.
            forceActivityTimer = new DispatcherTimer();
            forceActivityTimer.Tick += (sender, e) =>
            {
                if (WinAPI.OnForcerActivityTimerTick((base._pluginSettings)) == false)
                {
                    OnOKButtonClick();
                    // Cancelled is assigned after OnOKButtonClick returns, so any result that call
                    // stores synchronously is overwritten and Cancelled is what the caller reads.
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                    forceActivityTimer.Stop();
                }
            };
            forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
            forceActivityTimer.Start();

            OKCommand = new OKCommand(this);
            CancelCommand = new CancelCommand(this);
        }

        /// <summary>
        /// Builds a fresh factory and server from the given settings, keeps the agreement API in
        /// API for VerifyUserAgreement, and loads the agreement for _user and userAgreementID;
        /// returns false with AuthenticationResult set to Failed when nothing comes back.
        /// </summary>
        public bool GetUserAgreement(ISettings pluginSettings,ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
            factory = new Factory(_pluginSettings);
            server = factory.NewServerInstance();
            server.Initialize(_pluginSettings);

            API = server.GetAgreementAPI() as IAgreementAPI;
            UserAgreement = API.GetUserAgreement(_user, _pluginSettings, userAgreementID);
            if (UserAgreement != null)
            {
                Title = UserAgreement.title;
                return true;
            }
            AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            return false;
        }

        /// <summary>
        /// Verifies the user agreement
        /// </summary>
        /// <param name="accepted">If the user agreement was accepted.</param>
        public bool VerifyUserAgreement(bool accepted)
        {
            // API is non-null only after GetUserAgreement has run; otherwise this is the
            // password-recovery path, where the agreement came from session settings.
            if (API != null)
            {
                return API.VerifyUserAgreement(_user, _pluginSettings, userAgreementID, accepted);
            }

            factory = new Factory(_pluginSettings);
            server = factory.NewServerInstance();
            server.Initialize(_pluginSettings);

            API = server.GetAgreementAPI() as IAgreementAPI;
            // The recovery variant also needs ForgotViewModelBase's baseurl and client in addition
            // to the user, settings and agreement id.
            return API.VerifyUserAgreementPasswordRecovery(_user, _pluginSettings, ForgotViewModelBase.baseurl, ForgotViewModelBase.client, userAgreementID, accepted);
        }

        protected override void OnButtonStateChange()
        {
            ((OKCommand)OKCommand).ChangeCanExecute();
        }

        /// <summary>
        /// Must run after UIStackPanel, NextButton and webGrid are assigned, because it touches all
        /// three.
        /// </summary>
        public void ShowUserAgreementDialog()
        {
            UIStackPanel.Children.Clear();
                if (UserAgreement != null && UserAgreement.agreementRequired)
                {
                    // Next stays disabled until the embedded HTML checkbox is clicked, which makes
                    // acceptance a precondition for continuing.
                    NextButton.IsEnabled = false;
                    // The id myCheckbox must match the GetElementById lookup in BuildWebBrowser,
                    // or the click handler is never attached and Next stays disabled.
                    UICheckbox = "<label><input id=\"myCheckbox\" type=\"checkbox\" aria-required=\"true\" style=\"box-sizing: border-box; vertical-align: baseline; align-items: baseline; gap: 0.5rem; display: flex;\"><span style=\"text-align: justify; color: #445963; font: inherit; font-size: 16px;\">" + UserAgreement.agreementMessage+"</span></label>";
                }
                else
                {
                    NextButton.IsEnabled = true;
                }

                BuildWebBrowser();
        }

        /// <summary>
        /// Builds a read-only, non-focusable, centred, bold title box from the agreement text and
        /// adds it to the given panel in a single star-width grid column.
        /// </summary>
        private RichTextBox BuildTitleRichTextBox(StackPanel panel)
        {
            RichTextBox UITitle = null;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(100, GridUnitType.Star)
            });

            UITitle = new RichTextBox();
            // ARGB 255, 68, 89, 99 is #445963, the same colour used in the HTML title and label.
            UITitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 68, 89, 99));
            UITitle.BorderBrush = Brushes.Transparent;
            UITitle.FontSize = 18;
            UITitle.FontWeight = FontWeights.Bold;
            UITitle.Background = Brushes.Transparent;
            UITitle.FontFamily = new FontFamily("Roboto");
            UITitle.VerticalContentAlignment = VerticalAlignment.Center;
            UITitle.Width = 392;
            UITitle.Margin = new Thickness(0, 0, 0, 12);
            UITitle.HorizontalAlignment = HorizontalAlignment.Stretch;
            UITitle.IsReadOnly = true;
            UITitle.Focusable = false;
            FlowDocument fd = new FlowDocument();
            Run mr = new Run(Extensions.HtmlToPlainText(UserAgreement.body, UserAgreement.title));
            Paragraph md = new Paragraph();
            md.Inlines.Add(mr);
            md.BorderBrush = Brushes.Transparent;
            md.TextAlignment = TextAlignment.Center;
            fd.Blocks.Add(md);
            UITitle.Document = fd;
            Grid.SetColumn(UITitle, 0);
            Grid.SetRow(UITitle, 0);
            grid.Children.Add(UITitle);
            panel.Children.Add(grid);

            return UITitle;
        }

        /// <summary>
        /// The message is first set as plain content and then replaced by a wrapping, justified
        /// TextBlock so that long agreement messages wrap within the 392-wide checkbox.
        /// </summary>
        private void BuildCheckBox(StackPanel panel)
        {
            Grid grid = new Grid();

            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(100, GridUnitType.Star)
            });
            grid.Width = 392;
            CheckBox checkBox = new CheckBox();
            checkBox.Foreground = Brushes.Black;
            checkBox.FontSize = 12;
            checkBox.Background = Brushes.Transparent;
            checkBox.FontFamily = new FontFamily("Roboto");
            checkBox.VerticalContentAlignment = VerticalAlignment.Center;
            checkBox.Content = UserAgreement.agreementMessage;
            checkBox.Width = 392;
            // NaN makes WPF size the height from the content, so the box grows with the wrapped
            // text.
            checkBox.Height = Double.NaN;
            var messageAgreement = new TextBlock();
            messageAgreement.Text = UserAgreement.agreementMessage;
            messageAgreement.TextWrapping = TextWrapping.Wrap;
            messageAgreement.TextAlignment = TextAlignment.Justify;
            checkBox.Content = messageAgreement;
            checkBox.Margin = new Thickness(0, 0, 0, 1);
            checkBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            checkBox.Focusable = false;
            checkBox.Checked += (sender, e) =>
            {
                NextButton.IsEnabled = true;
            };
            checkBox.Unchecked += (sender, e) =>
            {
                NextButton.IsEnabled = false;
            };
            _CheckBox = checkBox;
            Grid.SetColumn(checkBox, 0);
            Grid.SetRow(checkBox, 0);

            grid.Children.Add(checkBox);
            UIStackPanel.Children.Add(grid);
        }
        
        /// <summary>
        /// Hosts a WinForms WebBrowser in a WindowsFormsHost so the agreement's HTML body renders
        /// as HTML and not as plain text.
        /// </summary>
        private void BuildWebBrowser()
        {
            System.Windows.Forms.WebBrowser myWebBrowser = new System.Windows.Forms.WebBrowser();
            myWebBrowser.ScriptErrorsSuppressed = true;
            myWebBrowser.Width = 360;
            myWebBrowser.Height = 400;
            // The title is wrapped in a styled div, then followed by the raw body HTML and then
            // UICheckbox, which is empty when no acceptance is required.
            var message = "<div style=\"font-size: 28px; font-weight: bolder; color: #445963; text-align: center !important;\">" + UserAgreement.title + "</div>" +
                          UserAgreement.body + UICheckbox;
            myWebBrowser.DocumentText = message;

            WindowsFormsHost host = new WindowsFormsHost();
            host.Child = myWebBrowser;
            myWebBrowser.DocumentCompleted += (sender, e) =>
            {
                // Scroll bars appear only when the rendered body is taller or wider than the 360
                // by 400 client area.
                bool HorizScroll = myWebBrowser.Document.Body.ScrollRectangle.Height > myWebBrowser.ClientSize.Height;
                bool VertScroll = myWebBrowser.Document.Body.ScrollRectangle.Width > myWebBrowser.ClientSize.Width;
                myWebBrowser.ScrollBarsEnabled = HorizScroll | VertScroll;
                System.Windows.Forms.HtmlDocument doc = myWebBrowser.Document;
                if (doc != null)
                {
                    System.Windows.Forms.HtmlElement checkbox = doc.GetElementById("myCheckbox");
                    if (checkbox != null)
                    {
                        // Captured per loaded document and starting at false, so the first click
                        // counts as checked, the second as unchecked, and so on; it tracks clicks,
                        // not the element's actual checked state.
                        bool toggleState = false;
                        checkbox.Click +=
                            (s, args) =>
                            {
                                if (toggleState)
                                {
                                    CheckBoxUnChecked();
                                }
                                else
                                {
                                    CheckBoxChecked();
                                }

                                toggleState = !toggleState;
                            };
                    }
                }
            };
            webGrid.Children.Add(host);
        }

        private void CheckBoxChecked()
        {
            NextButton.IsEnabled = true;
            Accepted = true;
        }
        private void CheckBoxUnChecked()
        {
            NextButton.IsEnabled = false;
            Accepted = false;
        }

        /// <summary>
        /// Builds a read-only, bordered, justified box holding the agreement body as plain text and
        /// adds it to the given panel.
        /// </summary>
        private RichTextBox BuildRichTextBox(StackPanel panel)
        {
            RichTextBox USERMESSAGE = null;

                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(100, GridUnitType.Star)
                });

                USERMESSAGE = new RichTextBox();
                USERMESSAGE.Foreground = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115)); /*#1f5473*/
                USERMESSAGE.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 31, 84, 115));
                USERMESSAGE.FontSize = 18;
                USERMESSAGE.Background = Brushes.Transparent;
                USERMESSAGE.FontFamily = new FontFamily("Roboto");
                USERMESSAGE.VerticalContentAlignment = VerticalAlignment.Center;
                USERMESSAGE.Padding = new Thickness(5);
                USERMESSAGE.Width = 392;
                USERMESSAGE.Margin = new Thickness(0, 0, 0, 12);
                USERMESSAGE.HorizontalAlignment = HorizontalAlignment.Stretch;
                USERMESSAGE.IsReadOnly = true;
                FlowDocument fd = new FlowDocument();
                Run mr = new Run(Extensions.HtmlToPlainText(UserAgreement.body, UserAgreement.body));
                Paragraph md = new Paragraph();
                md.Inlines.Add(mr);
                md.TextAlignment = TextAlignment.Justify;
                fd.Blocks.Add(md);
                USERMESSAGE.Document = fd;
                Grid.SetColumn(USERMESSAGE, 0);
                Grid.SetRow(USERMESSAGE, 0);
                grid.Children.Add(USERMESSAGE);
                panel.Children.Add(grid);

            return USERMESSAGE;
        }
    }
}
