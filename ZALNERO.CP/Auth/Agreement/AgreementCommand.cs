/*
 * Two commands for an agreement view. OK hides the page panels and runs the agreement verification
 * on a background task. It then polls a shared waitingForServer flag every 100 ms, pumping the UI,
 * until that task clears the flag. The outcome sets the view model's AuthenticationResult and then
 * either closes through OnOKButtonClick or shows the agreement dialog again. Cancel records a
 * cancelled result, stops the forced activity timer and closes through the same callback.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using ZALNERO.Interfaces;


namespace ZALNERO.Auth.Agreement.CP {

    internal class OKCommand : ICommand {
        private AgreementViewModel _uvm;

        public OKCommand(AgreementViewModel uvm) {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) {
            return true;
        }

        private async Task WaitForServerAsync() {
            // The loop ends only when the background task clears this flag, which it does on both
            // its success and exception paths.
            while (_uvm.waitingForServer) {
                _uvm.DoEvents();
                await Task.Delay(100);
            }
        }


        public async void Execute(object parameter) {
            bool VerificationResult = false;
            bool VerificationFailed = false;
            // Accepted is read here, on the calling thread, so the background task verifies the
            // value as it was at click time.
            var Accepted = _uvm.Accepted;
            _uvm.waitingForServer = true;
            _uvm.webGrid.Visibility = System.Windows.Visibility.Collapsed;
            _uvm.UIStackPanel.Visibility = System.Windows.Visibility.Collapsed;
            _uvm.NextButton.Visibility = System.Windows.Visibility.Collapsed;
            // The task itself is discarded; its outcome comes back through the captured locals,
            // which are read only after the polling loop has ended.
            _ = Task.Run(async () => // async with the sole purpose of showing wait screen in the UI while Login Service is processing authentication
            {
                try {
                    VerificationResult = _uvm.VerifyUserAgreement(Accepted);
                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                    _uvm.waitingForServer = false;
                }
                catch (Exception) {
                    VerificationFailed = true;
                    _uvm.waitingForServer = false;
                }
            });

            await WaitForServerAsync();

            _uvm.UIStackPanel.Visibility = System.Windows.Visibility.Visible;
            _uvm.NextButton.Visibility = System.Windows.Visibility.Visible;


            // A thrown exception leaves VerificationResult false, so the error branch is reached
            // only through VerificationFailed.
            if (VerificationResult) {
                _uvm.AuthenticationResult = IAuthentication.AuthResult.SUCCESS;
                _uvm.OnOKButtonClick();
            }
            else if (VerificationFailed) {
                _uvm.AuthenticationResult = IAuthentication.AuthResult.ERROR_CANNOT_COMPLETE;
                _uvm.OnOKButtonClick();
            }
            else {
                // Verification returned false without throwing: the user stays on the agreement
                // with the next button disabled, and the result is FAILURE without closing.
                _uvm.NextButton.IsEnabled = false;
                _uvm.ShowUserAgreementDialog();
                _uvm.AuthenticationResult = IAuthentication.AuthResult.FAILURE;
            }
        }

        public void ChangeCanExecute() {
            CanExecuteChanged(this, new EventArgs());
        }
    }

    internal class CancelCommand : ICommand {
        private AgreementViewModel _uvm;

        public CancelCommand(AgreementViewModel uvm) {
            _uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) {
            return true;
        }

        public void Execute(object parameter) {
            _uvm.AuthenticationResult = IAuthentication.AuthResult.CANCELLED;
            _uvm.DisableForcedActivityTimer();
            _uvm.OnOKButtonClick();
        }

        public void ChangeCanExecute() {
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
