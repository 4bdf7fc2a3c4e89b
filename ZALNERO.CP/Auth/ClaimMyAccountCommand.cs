/*
 * Always-enabled command that forwards the claim-account button press straight to the user view
 * model, ignoring its parameter.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class ClaimMyAccountCommand : ICommand
	{
		private UserViewModel _uvm = null;

		public ClaimMyAccountCommand(UserViewModel uvm)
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
			_uvm.OnClaimAccountButtonClick();
		}
	}

}
