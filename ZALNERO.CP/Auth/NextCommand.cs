/*
 * Always-enabled command that calls the prompt view model's OnNextAuthButtonClick, a separate
 * handler from the one NextCmd calls; ChangeCanExecute triggers a requery.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class NextCommand : ICommand
	{
		private UserAuthPromptViewModel _uvm = null;

		public NextCommand(UserAuthPromptViewModel uvm)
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
			_uvm.OnNextAuthButtonClick();
		}
		public void ChangeCanExecute()
		{
			CanExecuteChanged(this, new EventArgs());
		}
	}

}
