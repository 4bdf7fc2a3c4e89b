/*
 * Implements the cancel button command for the configuration view model. It is always enabled,
 * records Cancelled as the result, disables the forced activity timer and then closes through the
 * same OK-button handler that the OK command uses.
 */
using System.Windows.Input;


namespace ZALNERO.Auth.Configuration.CP
{
   class CancelCommand : ICommand
   {
      public event System.EventHandler CanExecuteChanged;
      private FUSConfigurationViewModel _uvm;

      public CancelCommand(FUSConfigurationViewModel uvm)
      {
         _uvm = uvm;
      }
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
         CanExecuteChanged(this, new System.EventArgs());
      }
   }
}
