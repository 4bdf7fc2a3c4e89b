using Xamarin.Forms;

namespace ZALNERO.Auth
{
    /// <summary>
    /// View model of the user name page: OK completes the entry once a name is typed.
    /// </summary>
    public class UserViewModel : UserViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            ButtonCommand = new Command(OnOKButtonClick, () => !string.IsNullOrEmpty(UserName));
            // Cancel leaves with no user name, through the same completion as OK.
            CancelCommand = new Command(() =>
            {
                ClearUser();
                OnOKButtonClick();
            });
            ClaimMyAccount = new Command(OnClaimAccountButtonClick);
            ForgotUsernameCommand = new Command(OnForgotUsernameButtonClick);
        }

        protected override void OnButtonStateChange()
        {
            (ButtonCommand as Command)?.ChangeCanExecute();
        }
    }
}
