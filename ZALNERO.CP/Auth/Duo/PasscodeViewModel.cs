/*
 * Passcode view model that adds a one-second forced-activity timer to the base command setup. Each
 * tick passes the plugin settings to WinAPI.OnForcerActivityTimerTick, and a false return ends the
 * prompt as Cancelled. Dispose stops the timer and, during password recovery, first marks the
 * session's isforgotcomplete flag.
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
	internal class PasscodeViewModel : PasscodeViewModelBase, IDisposable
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
			if (DuoViewModelBase.IsPasswordRecovery)
				_user.SessionAccount.SetSettingAsBool("useridentity", "isforgotcomplete", true);
			// Relies on CreateCommandButtons having run, since the timer is created only there.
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
						// Here the OK handler runs before the result is set to Cancelled, the
						// reverse of the Cancel command's order.
						OnOKButtonClick();
						this.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
						forceActivityTimer.Stop();
					}
				};

			// A DispatcherTimer ticks on the dispatcher thread it was created on, so the handler
			// may touch view-model state directly.
			forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
			forceActivityTimer.Start();

			OKCommand = new OKCommand(this);
			CancelCommand = new Xamarin.Forms.Command(() =>
			{
				// Setting Cancelled before calling the shared OK handler lets that path see a
				// cancelled result.
				this.AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
				OnOKButtonClick();
			});
		}

		protected override void OnButtonStateChange()
		{
			((OKCommand)this.OKCommand).ChangeCanExecute();
		}
	}
}
