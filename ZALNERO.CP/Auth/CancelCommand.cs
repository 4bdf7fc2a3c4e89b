/*
 * Always-enabled command that clears the view model's user and then runs the same handler as the
 * OK button.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class CancelCommand : ICommand
	{
		private UserViewModel _uvm = null;

		public CancelCommand(UserViewModel uvm)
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
			_uvm.ClearUser();
			_uvm.OnOKButtonClick();
		}
	}

}
