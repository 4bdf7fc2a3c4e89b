using System;
using Xamarin.Forms;

namespace ZALNERO.Auth.Pictograph
{
    /// <summary>
    /// Taps record a picture per set; a one-second timer verifies the choice once every set has
    /// one.
    /// </summary>
    public class PictographViewModel : PictographViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            ImageSelected = new Command<string>(OnImageSelected);
            PreviousCmd = new Command(OnPrevCmdButtonClick);
            NextCmd = new Command(OnNextCmdButtonClick);
            CancelCommand = new Command(() =>
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            Device.StartTimer(TimeSpan.FromSeconds(1), OnTimerTick);
        }

        protected override void OnButtonStateChange()
        {
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            Application.Current?.MainPage?.DisplayAlert("Pictograph", error, "OK");
        }
    }

    /// <summary>
    /// The page's converter is the shared one of ZALNERO.Auth.
    /// </summary>
    public class FileToImageSourceConverter : ZALNERO.Auth.FileToImageSourceConverter
    {
    }
}
