/*
 * Ends the OTP prompt when the user backs out: sets the result code, stops the forced activity
 * timer, then closes through the view model's OK-click handler.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ZALNERO.Auth.OTP.CP
{
	class CancelCommand : ICommand
	{
		private OTPViewModel _uvm;

		public CancelCommand(OTPViewModel uvm)
		{
			this._uvm = uvm;
		}

		public event System.EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			// A non-blank recovery id marks a password-recovery flow, reported as FailedRetry
			// rather than Cancelled.
			if (!string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
			{
				_uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.FailedRetry;
			}
			else
			{
				// Cancelled by User
				_uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
			}
			_uvm.DisableForcedActivityTimer();
			_uvm.OnOKButtonClick();
		}

		public void ChangeCanExecute()
		{
			CanExecuteChanged?.Invoke(this, new System.EventArgs());
		}
	}
}
