using System;
using System.Windows.Threading;

namespace ZALNERO.Auth.Pictograph.CP
{
    /// <summary>
    /// The pictograph window's view model: a picture chosen for each set is checked by the server
    /// each second once every set has one; a refusal is shown in the window and the sets start again.
    /// </summary>
    public class PictographViewModel : PictographViewModelBase, IDisposable
    {
        private DispatcherTimer timer;

        /// <summary>
        /// The last refusal or error, shown in the window.
        /// </summary>
        public string UserMessage { get; private set; }

        public void Dispose()
        {
            timer.Stop();
        }

        protected override void CreateCommandButtons()
        {
            ImageSelected = new Xamarin.Forms.Command<string>(OnImageSelected);
            PreviousCmd = new Xamarin.Forms.Command(OnPrevCmdButtonClick);
            NextCmd = new Xamarin.Forms.Command(OnNextCmdButtonClick);
            CancelCommand = new Xamarin.Forms.Command(() =>
            {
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
            OnPropertyChanged(nameof(UserMessage));
        }
    }
}
