using System;
using Xamarin.Forms;

namespace ZALNERO.Auth
{
    /// <summary>
    /// View model of the authentication prompt. A one-second timer checks whether the user has
    /// passed the policy and then completes the entry.
    /// </summary>
    public class UserAuthPromptViewModel : UserAuthPromptViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            CancelCommand = new Command(OnCancelButtonClick);
            NextCommand = new Command(OnNextAuthButtonClick);
            AuthenticateMethodSelected = new Command<AuthMethod>(OnAuthenticateMethodSelected);
            PreviousCmd = new Command(OnPrevCmdAuthButtonClick);
            NextCmd = new Command(OnNextCmdAuthButtonClick);
            Device.StartTimer(TimeSpan.FromSeconds(1), OnTimerTick);
        }

        protected override void OnButtonStateChange()
        {
        }
    }
}
