/*
 * Command behind the cancel button: always enabled, it records Cancelled, stops the inactivity
 * timer, then closes through the same handler that OK uses.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.Password.CP
{
    class CancelCommand : ICommand
    {
        PasswordViewModel _uvm;
        public CancelCommand(PasswordViewModel uvm)
        {
            this._uvm = uvm;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
            _uvm.DisableForcedActivityTimer();
            _uvm.OnOKButtonClick();
        }

        public void ChangeCanExecute()
        {
            // Needs at least one subscriber, since the event is raised without a null check.
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
