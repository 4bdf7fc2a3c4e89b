using System;
using Xamarin.Forms;
using ZALNERO.Interfaces;
using System.Windows;

namespace ZALNERO.Auth.PingMe
{
    /// <summary>
    /// View model behind the PingMe page; it drives a one-second polling timer and exposes Cancel
    /// and Retry commands.
    /// </summary>
    public class PingMeViewModel : PingMeViewModelBase
    {

        protected override void CreateCommandButtons() 
        {
            //// setup timer logic for pinging
            Device.StartTimer(TimeSpan.FromSeconds(1), OnTimerTick);

            // Cancel stops the check and closes through the OK path with result 2 (Cancelled).
            CancelCommand = new Command(() => 
            {
                // stop the checking, fail the authentication
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });

            RetryCommand = new Command(() => 
            {
                
            });
        }

        protected override void OnButtonStateChange() 
        { 
            
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false) 
        {
            // Auth failures show the given text as is; any other error gets the server-unavailable
            // prefix.
            if (AuthFailedError == true)
            {
                MessageBox.Show(error);
            }
            else
            {
                MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + error);
            }
        }
    }
}
