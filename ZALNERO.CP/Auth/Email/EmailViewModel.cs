/*
 * Drives the dialog where a user enters a code sent by email: it sends or resends the code, builds
 * the dialog's commands and masks the destination address in the prompt. CreateCommandButtons
 * starts a one-second timer. On each tick the timer asks a helper about the plugin settings, and
 * when that returns false it triggers OK and records a cancelled result.
 * DisableForcedActivityTimer, also reached through Dispose, stops the timer. SendEmail picks a
 * fresh send or a resend depending on PasswordRecoverId, and its failures appear in a message box.
 */
#region Directives
using System;
using System.Windows.Input;
using ZALNERO.Interfaces;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Helper.Windows;
#endregion
namespace ZALNERO.Auth.Email.CP
{
    public class EmailViewModel : EmailViewModelBase, IDisposable
    {
        /// <summary>
        /// Created in CreateCommandButtons, and DisableForcedActivityTimer dereferences it, so that
        /// method must have run first.
        /// </summary>
        private DispatcherTimer forceActivityTimer;

        public void DisableForcedActivityTimer()
        {
            // Whenever a recovery id is present, a completion flag is written to the session
            // account, even if the timer has already stopped.
            if (!string.IsNullOrWhiteSpace(this.PasswordRecoverId))
            {
                _user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", true);
            }
            if (forceActivityTimer.IsEnabled)
            {
                forceActivityTimer.Stop();
            }
        }

        public void Dispose()
        {
            this.DisableForcedActivityTimer();
        }

        protected override void CreateCommandButtons() 
        {
            forceActivityTimer = new DispatcherTimer();
            forceActivityTimer.Tick += (sender, e) =>
            {
                if (ZALNERO.Helper.Windows.WinAPI.OnForcerActivityTimerTick(_pluginSettings)==false)
                {
                    OnOKButtonClick();
                    // This is set after OnOKButtonClick, so Cancelled is what remains even if the
                    // OK path stored another result.
                    AuthenticationResult = (int)ZALNERO.Interfaces.AuthenticationResult.Cancelled;
                    forceActivityTimer.Stop();
                }
            };
            forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
            forceActivityTimer.Start();
            // Each command gets this view model, so it acts on the same state the timer and send
            // logic use.
            this.OKCommand = new OKCommand(this);
            this.CancelCommand = new CancelCommand(this);
            this.SendAgainCommand = new SendAgainCommand(this);
        }

        /// <summary>
        /// Only the OK command re-evaluates whether it can run when button state changes.
        /// </summary>
        protected override void OnButtonStateChange()
        {
            ((OKCommand)this.OKCommand).ChangeCanExecute();
            return;
        }

        public static string MaskEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return string.Empty;

            int atIndex = email.IndexOf('@');
            // Only the first '@' counts; "@x.com" (index 0) and "abc@" (trailing '@') both yield
            // an empty string.
            if (atIndex <= 0 || atIndex == email.Length - 1)
                return string.Empty;

            string localPart = email.Substring(0, atIndex);
            string domainPart = email.Substring(atIndex);

            if (localPart.Length < 2)
                return string.Empty;

            // Keep the first two characters and mask the rest of the local part
            string maskedLocal = localPart.Substring(0, 2) + new string('*', 3);

            return maskedLocal + domainPart;
        }
        public override bool UserPropertiesAvailable()
        {
            if(_user !=null && !string.IsNullOrWhiteSpace(_user.AlternateEmail))
            {
                string maskedEmail = MaskEmail(_user.AlternateEmail);
                // A malformed address still returns true; the prompt is then left empty instead of
                // showing the address.
                if (!string.IsNullOrWhiteSpace(maskedEmail))
                    this.UserMessage = $"A code has been sent to {maskedEmail}";
                else
                    this.UserMessage = string.Empty;
                return true;
            }
            // No alternate address means the dialog cannot proceed, so the result is marked Failed
            // before returning.
            this.ShowErrorToUser("An alternative email address was not found for this account !!", true);
            AuthenticationResult = (int)ZALNERO.Interfaces.AuthenticationResult.Failed;
            return false;
        }

        public override bool SendEmail(ZALNERO.Interfaces.ISettings pluginSettings, ZALNERO.Interfaces.ICallback callback)
        {
            string sendErrorMessage = "Unable to send OTP code. Server may be unavailable.";
            _pluginSettings = pluginSettings;
            _callback = callback;

            IFactory factory;
            // A new server instance is built and initialized with the settings on every call,
            // before its email API is requested.
            factory = new ZALNERO.RapidIdentityAPI.Factory(_pluginSettings);
            IRapidIdentityAPI rapidIdentityServer = factory.NewServerInstance();
            rapidIdentityServer.Initialize(_pluginSettings);
            IEmailAPI provider = rapidIdentityServer.GetEmailAPI() as IEmailAPI;
            // Without a recovery id a new code is sent for the user; otherwise the recovery
            // request is resent through the forgot flow's shared base URL and HTTP client.
            if (string.IsNullOrWhiteSpace(PasswordRecoverId))
            {
                if (!provider.SendEmail(_user, _pluginSettings))
                {
                    ShowErrorToUser($"{sendErrorMessage}", true);
                    AuthenticationResult = (int)ZALNERO.Interfaces.AuthenticationResult.Failed;
                    return false;
                }
            }
            else
            {
                string baseurl = ZALNERO.Forgot.ForgotViewModelBase.baseurl;
                System.Net.Http.HttpClient client = ZALNERO.Forgot.ForgotViewModelBase.client;

                if (!provider.ReSendEmail(_pluginSettings, PasswordRecoverId, baseurl, client))
                {
                    ShowErrorToUser($"{sendErrorMessage}", true);
                    // A failed resend shows the error but leaves AuthenticationResult unchanged,
                    // unlike a failed fresh send.
                    return false;
                }
            }
            return true;
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            // With AuthFailedError the message is shown as given; otherwise it is prefixed with a
            // generic server-unavailable notice.
            if (AuthFailedError == true)
            {
                MessageBox.Show($"{error}");
                return;
            }
            MessageBox.Show($"Unable to authenticate.  Server may be unavailable.\n {error}");
        }
    }
}
