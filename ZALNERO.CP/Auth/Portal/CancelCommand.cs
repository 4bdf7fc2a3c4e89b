/*
 * Handles cancelling the portal challenge. It records a result code on the shared view model,
 * Failed during password recovery and Cancelled otherwise, then stops the forced-activity timer
 * and closes through the same OnOKButtonClick path that OKCommand uses on success.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.Portal.CP
{
    class CancelCommand : ICommand
    {

        private PortalViewModel _uvm;

        public CancelCommand(PortalViewModel uvm)
        {
            _uvm = uvm;
        }
        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A non-blank recovery id is what OKCommand uses to choose the recovery request, so
            // cancelling during recovery is reported as a failure rather than a cancel.
            if(!string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
            {
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed; //VERIFY FAILED RETRY EXIT
            }
            else
            {
                _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled; //VERIFY FAILED EXIT
            }
            _uvm.DisableForcedActivityTimer();
            _uvm.OnOKButtonClick();
        }

        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
