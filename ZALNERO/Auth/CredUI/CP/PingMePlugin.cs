/*
 * Runs the ping-me API check as soon as Run is called and closes with OK if the API reports
 * success. A false result, an exception or a timeout shows an error and a Retry button, which
 * starts a fresh attempt. Cancel sets shared flags that stop the waiting loop and closes with
 * Cancel. The flags pingValidated, pingCancelled and operationComplete are shared between the form
 * thread and the worker, while each attempt keeps its API result in its own locals.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZALNERO.Interfaces;
using ZALNERO.Auth.PingMe;

namespace ZALNERO.Auth.CredUI.CP
{
    public class PingMePlugin : CredUIFormBase
    {
        private const int MAX_TIMEOUT_CYCLES = 60; // 60 seconds
        private const int CYCLE_DURATION = 1000; // 1 second per cycle
        private readonly IUser _user;
        private readonly IPingMeAPI _API;
        private readonly ISettings _clientConfig;
        /// <summary>
        /// These three flags are read and written by both the form thread and the current attempt's
        /// worker, and each attempt resets them before starting.
        /// </summary>
        private  bool pingValidated = false;
        private bool pingCancelled = false;
        private bool operationComplete = false;


        private Label label;
        private Label errorMessage;
        private CredButton retryButton;
        private CredButton cancelButton;
        private Spinner spinner;
        private readonly string labelText = "MobileApp Authentication";
        private readonly string retryButtonText = "Retry";

        public PingMePlugin(IUser user,IPingMeAPI API, ISettings clientConfig)
        {
            _user = user;
            _API = API;
            _clientConfig = clientConfig;
            AddFieldsToForm();
        }

        private void AddFieldsToForm()
        {
            AddLabel();
            AddErrorMessageLabel();
            AddRetryButton();
            AddCancelButton();
        }
        private void AddLabel()
        {
            label = CredControlFactory.GetLabel(labelText,20);
            Controls.Add(label);
        }
        private void AddErrorMessageLabel()
        {
            errorMessage = CredControlFactory.GetLabel("",45);
            errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
            Controls.Add(errorMessage);
        }

        private void AddRetryButton()
        {
            retryButton = CredControlFactory.GetButton(retryButtonText,CredButtonType.Default,0);
            retryButton.Visible = false;
            retryButton.Click += OnRetryButtonClick;
            Controls.Add(retryButton);
        }
        private void AddCancelButton()
        {
            cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel,0);
            cancelButton.Click += OnCancelButtonClick;
            Controls.Add(cancelButton);
        }
        
        private void OnRetryButtonClick(object sender, EventArgs e)
        {
            DoPingMeAuthentication();
        }

        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            // Setting both flags makes the worker's wait loop stop at its next check, within one
            // cycle.
            pingCancelled = true;
            operationComplete = true;
            spinner?.Close();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void DoPingMeAuthentication()
        {
            errorMessage.Text = "";
            // Retry stays hidden while an attempt runs and shows again only after a failure.
            retryButton.Visible = false;
            
            spinner = Spinner.GetSpinnerForPartialOverlay(this);
            spinner.Show();
            
            // Flags left set by a previous attempt or cancel are cleared first, otherwise the new
            // wait loop would end at once.
            pingValidated = false;
            pingCancelled = false;
            operationComplete = false;
            // Each attempt has its own result, so a call still running from an earlier attempt
            // cannot end this one.
            bool callValidated = false;
            bool callComplete = false;
            
            Task.Run(async () =>
            {
                try
                {
                    callValidated = _API.VerifyUser(_user, _clientConfig);
                }
                catch (Exception )
                {
                    callValidated = false;
                }
                finally
                {
                    callComplete = true;
                }
            });
            
            // Background worker for timeout handling
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                int count = 0;
                // Timeout after MAX_TIMEOUT_CYCLES seconds or when the call ends
                while (!pingCancelled && !callComplete && !operationComplete)
                {
                    Thread.Sleep(CYCLE_DURATION);
                    count++;
                    
                    // With a 1000 ms cycle the loop gives up after 60 sleeps, about a minute; a
                    // timed-out attempt fails because callValidated is still false, and a late
                    // result from its task is never read again.
                    if (count >= MAX_TIMEOUT_CYCLES)
                        break;
                }
                // The result is copied once, when waiting stops for any reason: call finished,
                // timeout or cancel.
                pingValidated = callValidated;
                operationComplete = true;
            };
            
            bw.RunWorkerCompleted += (s, e) =>
            {
                spinner.Close();
                if (pingValidated)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    errorMessage.Text = "Authentication Failed";
                    // Failure covers a false result, an exception from VerifyUser and a timeout.
                    retryButton.Visible = true;
                }
            };
            bw.RunWorkerAsync();
        }


        public override bool Run()
        {

            // The check starts before the dialog is shown, so the spinner and the call are already
            // running when ShowDialog begins.
            DoPingMeAuthentication();
            // Ensure the form is shown and activated properly
            this.Activate();
            this.TopMost = true;
            // ShowDialog blocks until Close, and only an OK result, set by a successful attempt,
            // makes Run return true.
            return (ShowDialog() == DialogResult.OK);
        }
    }
}
