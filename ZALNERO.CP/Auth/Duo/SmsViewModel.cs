/*
 * SMS view model that adds a one-second forced-activity timer to the base command setup and
 * defines the OK, send-again and cancel commands. A false return from
 * WinAPI.OnForcerActivityTimerTick ends the prompt as Cancelled. The password-recovery flag is set
 * only when the user cancels, which then reports Failed.
 */
using ZALNERO.Auth.Duo.Properties;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using System;
using System.Windows;
using System.Windows.Threading;
using Xamarin.Forms;

namespace ZALNERO.Auth.Duo.CP
{
	internal class SmsViewModel : SmsViewModelBase, IDisposable
	{
		DispatcherTimer forceActivityTimer;

		public void Dispose()
		{
			DisableForcedActivityTimer();
		}

		protected override void ShowErrorToUser(string error)
		{
			MessageBox.Show("Unable to authenticate.  Server may be unavailable.\n " + error);
		}

		public void DisableForcedActivityTimer()
		{
			// Relies on CreateCommandButtons having created the timer.
			if (forceActivityTimer.IsEnabled)
				forceActivityTimer.Stop();
		}

		protected override void CreateCommandButtons()
		{
			forceActivityTimer = new DispatcherTimer();

			forceActivityTimer.Tick += (_, __) =>
			{
				if (!WinAPI.OnForcerActivityTimerTick(this._pluginSettings))
				{
					OnOKButtonClick();
					this.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
					forceActivityTimer.Stop();
				}
			};

			forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
			forceActivityTimer.Start();

			SmsOkCommand    = new SmsOkCommand(this);
			SendAgainCommand = new SendAgainCommand(this);
			CancelCommand    = new Command(() =>
			{

				// In password recovery, cancelling counts as a failure and sets isforgotcomplete;
				// otherwise it counts as a cancellation.
				if (DuoViewModelBase.IsPasswordRecovery)
				{
					AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;

					_user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", true);

				}
				else
					this.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
				OnOKButtonClick();
			});
		}

		/// <summary>
		/// The cast assumes SmsOkCommand still holds the SmsOkCommand assigned in
		/// CreateCommandButtons.
		/// </summary>
		protected override void OnButtonStateChange()
		{
			((SmsOkCommand)this.SmsOkCommand).ChangeCanExecute();
		}
	}
}
