/*
 * Submits the answers typed into the view model's password boxes and reacts to the server's
 * verdict. Execute pairs each box's Tag (the question) with its Password (the answer). A worker
 * task then runs either plain verification or a password-recovery request. Meanwhile the UI thread
 * polls the shared waitingForServer flag until the worker clears it. On success it records
 * Succeeded and closes through OnOKButtonClick; otherwise it shows the challenge dialog again with
 * a failure message.
 */
using ZALNERO.Forgot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZALNERO.Auth.Portal.CP
{
    class OKCommand : ICommand
    {
        private PortalViewModel _uvm;

        public OKCommand(PortalViewModel uvm)
        {
            _uvm = uvm;
        }
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Every box must hold a non-empty password; a null or empty list leaves the command
            // enabled.
            if (_uvm._PassBoxList != null)
            {
                foreach (PasswordBox p in _uvm._PassBoxList)
                {
                    if (String.IsNullOrEmpty(p.Password))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Polls every 100 ms, pumping pending UI messages through DoEvents, and returns only once
        /// the worker sets waitingForServer back to false.
        /// </summary>
        private async Task WaitForServerAsync()
        {
            while (_uvm.waitingForServer)
            {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }

        public async void Execute(object parameter)
        {

            _uvm.UserMessage = string.Empty;

            List < QuestionsAndAnswer > challenges = new List<QuestionsAndAnswer>();
            foreach (PasswordBox p in _uvm._PassBoxList)
            {
                QuestionsAndAnswer challengeQandA = new QuestionsAndAnswer { question = p.Tag.ToString(), answer = p.Password };
                challenges.Add(challengeQandA);
            }

            bool VerificationResult = false;
            _uvm.IsUserMessageSet = false;

            // The flag is raised before the worker starts, so the wait loop below cannot return
            // before verification runs; hiding the panel and button keeps them out of reach
            // meanwhile.
            _uvm.waitingForServer = true;
            _uvm.UIStackPanel.Visibility = Visibility.Hidden;
            _uvm.NextButton.Visibility = Visibility.Hidden;
            // The worker writes the captured VerificationResult, which is read only after the wait
            // loop sees the flag cleared.
            _ = Task.Run(async () =>
            {
                try
                {
                    // An empty recovery id selects plain verification. Otherwise the answers are
                    // wrapped in a recovery step whose type values come from the session account's
                    // useridentity settings.
                    if (String.IsNullOrEmpty(_uvm.PasswordRecoverid))
                    {
                        VerificationResult = _uvm.VerifyChallenge(challenges);
                        await Task.Delay(TimeSpan.FromMilliseconds(10));
                        _uvm.waitingForServer = false;
                        return;
                    }
                    //Else: Do password recovery challenge
                    string steptype = _uvm.User.SessionAccount.GetSettingAsString("useridentity", "steptype");
                    string type = _uvm.User.SessionAccount.GetSettingAsString("useridentity", "type");
                    RequestStep step = new RequestStep { type = steptype, questionsAndAnswers = challenges };
                    ForgotAuthnStepTwoRequestPortalChallange challange = new ForgotAuthnStepTwoRequestPortalChallange { type = type, id = _uvm.PasswordRecoverid, step = step };
                    ForgotAuthnStepTwoRequest fReq = new ForgotAuthnStepTwoRequest { portalchallange = challange };
                    VerificationResult = _uvm.VerifyChallengePasswordRecovery(fReq);

                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                    _uvm.waitingForServer = false;

                }
                catch (Exception)
                {
                    // Clearing the flag here releases the wait loop. Because VerificationResult is
                    // still false, the failure branch then replaces code 9 with Failed.
                    _uvm.waitingForServer = false;
                    _uvm.AuthenticationResult = 9;
                }
            });

            await WaitForServerAsync();

            _uvm.UIStackPanel.Visibility = Visibility.Visible;
            _uvm.NextButton.Visibility = Visibility.Visible;
            if (VerificationResult)
            {
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded; //VERIFY SUCCESS EXIT
                _uvm.OnOKButtonClick();
            }
            else
            {
                // The message flag is set before the message text, after the challenge dialog is
                // shown again.
                _uvm.NextButton.IsEnabled = false;
                _uvm.ShowAuthChallengeDialog();
                _uvm.IsUserMessageSet = true;
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed; //VERIFY FAILED RETRY EXIT
                _uvm.UserMessage = "Authentication Failed";
            }
        }

        /// <summary>
        /// Raise this when the password boxes change so bound controls query CanExecute again.
        /// </summary>
        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
