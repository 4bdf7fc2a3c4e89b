/*
 * Implements the OK button command for the configuration view model. It is always enabled, records
 * Succeeded as the authentication result and then calls the view model's OK-button handler;
 * ChangeCanExecute lets bound controls query CanExecute again.
 */
using System.Windows.Input;


namespace ZALNERO.Auth.Configuration.CP
{
   class OKCommand : ICommand
   {
      public event System.EventHandler CanExecuteChanged;
      private FUSConfigurationViewModel _uvm;

      public OKCommand(FUSConfigurationViewModel uvm)
      {
         _uvm = uvm;
      }
      public bool CanExecute(object parameter)
      {
         return true;
      }
      public void Execute(object parameter)
      {
         _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
         _uvm.OnOKButtonClick();
      }

      public void ChangeCanExecute()
      {
         CanExecuteChanged(this, new System.EventArgs());
      }
   }
}
