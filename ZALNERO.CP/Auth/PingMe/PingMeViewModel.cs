using System;
using System.Windows.Threading;

namespace ZALNERO.Auth.PingMe.CP
{
    /// <summary>
    /// The PingMe window's view model: each second until one round has ended it asks the server for
    /// the answer to the push; a refusal is shown in the window, Cancel ends the step.
    /// </summary>
    public class PingMeViewModel : PingMeViewModelBase, IDisposable
    {
        private DispatcherTimer timer;

        public void Dispose()
        {
            timer.Stop();
        }

        protected override void CreateCommandButtons()
        {
            CancelCommand = new Xamarin.Forms.Command(() =>
            {
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) =>
            {
                if (!OnTimerTick())
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }

        protected override void OnButtonStateChange()
        {
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            UserMessage = error;
        }
    }
}
