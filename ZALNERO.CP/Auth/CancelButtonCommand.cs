/*
 * Always-enabled command that forwards a cancel press on the authentication prompt to the view
 * model; ChangeCanExecute raises CanExecuteChanged so bound controls requery.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class CancelButtonCommand : ICommand
	{
		private UserAuthPromptViewModel _uvm = null;

		public CancelButtonCommand(UserAuthPromptViewModel uvm)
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
			_uvm.OnCancelButtonClick();
		}
		public void ChangeCanExecute()
		{
			CanExecuteChanged(this, new EventArgs());
		}
	}
}
