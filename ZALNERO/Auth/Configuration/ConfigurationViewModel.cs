/*
 * Windows-side dialog logic for the configuration view model: it creates the cancel commands,
 * refreshes the OK commands' enabled state after input changes, and shows errors in message boxes.
 */
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System.Security;
using Xamarin.Forms;

namespace ZALNERO.Auth.Configuration
{
	internal class ConfigurationViewModel : ConfigurationViewModelBase
	{
        protected override void CreateCommandButtons()
        {
			// Both cancel commands record Cancelled and then raise EntryComplete through
			// OnOKButtonClick, so the host sees completion carrying a cancelled result.
			CancelCommand = new Command(() =>
			{
				AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
				OnOKButtonClick();
			});


			AdminCancelCommand = new Command(() =>
			{
				AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
				OnOKButtonClick();
			});
		}


		protected override void OnButtonStateChange()
		{
            (AdminOKCommand as Command)?.ChangeCanExecute();
            (OKCommand as Command)?.ChangeCanExecute();
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            // Authentication failures show the message as given, with null shown as empty; other
            // errors get a generic server-unavailable prefix.
            if (AuthFailedError)
            {
                System.Windows.MessageBox.Show(error ?? "");
            }
            else
            {
                System.Windows.MessageBox.Show("Unable to configure. Server may be unavailable.\n " + error);
            }
        }

    }
}
