/*
 * Cancels the admin login dialog by recording the cancelled result on the view model, stopping its
 * inactivity timer and closing it through the same handler the OK command uses.
 */
using System.Windows.Input;


namespace ZALNERO.Auth.Configuration.CP
{
   class AdminCancelCommand : ICommand
   {
      public event System.EventHandler CanExecuteChanged;
      private AdminloginViewModel _uvm;

      public AdminCancelCommand(AdminloginViewModel uvm)
      {
         _uvm = uvm;
      }
      public bool CanExecute(object parameter)
      {
         // Always enabled, so the dialog can be cancelled even while the name and password fields
         // are empty.
         return true;
      }
      /// <summary>
      /// Result code 2 marks cancellation; the inactivity timer is stopped before the dialog
      /// closes.
      /// </summary>
      public void Execute(object parameter)
      {
         _uvm.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
         _uvm.StopInactivityTimer();
         _uvm.OnOKButtonClick();
      }

      public void ChangeCanExecute()
      {
         CanExecuteChanged(this, new System.EventArgs());
      }
   }
}
