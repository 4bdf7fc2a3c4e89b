/*
 * Command for the OK button, enabled only while UserName is non-null and non-empty; call
 * ChangeCanExecute after UserName changes so bound buttons re-evaluate.
 */
using System;
using System.Windows.Input;

namespace ZALNERO.Auth.CP
{
	class OKCommand : ICommand
	{
		private UserViewModel _uvm = null;

		public OKCommand(UserViewModel uvm)
		{
			_uvm = uvm;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return (_uvm.UserName != null && _uvm.UserName.Length > 0);
		}

		public void Execute(object parameter)
		{
			_uvm.OnOKButtonClick();
		}
		public void ChangeCanExecute()
		{
			CanExecuteChanged(this, new EventArgs());
		}
	}

}
