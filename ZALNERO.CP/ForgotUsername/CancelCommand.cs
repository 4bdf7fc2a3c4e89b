/*
 * Backs the forgot-username cancel action. It can always execute, and when run it records a
 * Cancelled result, stops the view model's inactivity timer, then calls the view model's OK-click
 * handler.
 */
using ZALNERO.Interfaces;
using System;
using System.Windows.Input;

namespace ZALNERO.ForgotUsername.CP
{
    class CancelCommand : ICommand
    {
        ForgotUsernameViewModel _uvm;

        public CancelCommand(ForgotUsernameViewModel uvm)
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
            // The result is set before the click handler is called, so the value is already in
            // place when it runs.
            _uvm.AuthenticationResult = (int)AuthenticationResult.Cancelled;
            _uvm.StopInactivityTimer();
            _uvm.OnOKButtonClick();
        }

        public void ChangeCanExecute() 
        { 
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
