/*
 * Always-enabled command that calls the prompt view model's OnNextCmdAuthButtonClick;
 * ChangeCanExecute lets callers make bound controls requery CanExecute.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class NextCmd : ICommand
	{
		private UserAuthPromptViewModel _uvm = null;

		public NextCmd(UserAuthPromptViewModel uvm)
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
			_uvm.OnNextCmdAuthButtonClick();
		}
		public void ChangeCanExecute()
		{
			CanExecuteChanged(this, new EventArgs());
		}
	}

}
