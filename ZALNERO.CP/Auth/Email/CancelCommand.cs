/*
 * Ends the email step without checking a code. When a password-recovery id is set, the result is
 * recorded as Failed; otherwise it is recorded as Cancelled. In both cases the forced activity
 * timer is stopped and the view model's OK-click handler runs.
 */
using System;
using System.Windows.Input;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Email.CP
{
    internal class CancelCommand : ICommand
    {
        private EmailViewModel _uvm { get; set; }

        public CancelCommand(EmailViewModel uvm)
        {
            this._uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Cancel is enabled regardless of what code has been typed.
            return true;
        }

        public void Execute(object parameter)
        {
            if (!string.IsNullOrWhiteSpace(_uvm.PasswordRecoverId))
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Failed;
            }
            else
            {
                _uvm.AuthenticationResult = (int)AuthenticationResult.Cancelled;
            }
            _uvm.DisableForcedActivityTimer();
            _uvm.OnOKButtonClick();
        }

        public void ChangeCanExecute()
        {
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
