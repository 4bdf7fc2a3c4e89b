/*
 * Verifies the entered one-time code and reports the outcome to the OTP view model. Execute raises
 * the shared waitingForServer flag, runs verification on a background task, and polls the flag
 * until that task clears it. Online, the code is checked directly or, when a recovery id is set,
 * as a forgot-password TOTP step; offline, it goes through VerifyOfflineOTP.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AuthenticationTypes = ZALNERO.Forgot.AuthenticationType;
using ForgotAuthnStepTwoRequestTotp = ZALNERO.Forgot.ForgotAuthnStepTwoRequestTotp;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using static ZALNERO.Auth.OTP.OTPViewModelBase;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.Offline.Enrollment.Services.Interfaces;
using ZALNERO.Offline.Enrollment.Services;
using ZALNERO.RapidIdentityAPI.Encryption;
using System.Net.Http;
using ZALNERO.Forgot;
using System.Linq;
using System.Collections.Generic;
namespace ZALNERO.Auth.OTP.CP
{
	class OKCommand : ICommand
	{
		private OTPViewModel _uvm;

		public OKCommand(OTPViewModel uvm)
		{
			this._uvm = uvm;
		}

		public event System.EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			// Enabled only once at least one character has been typed.
			return (_uvm.OTP != null && _uvm.OTP.Length > 0);
		}

		private async Task WaitForServerAsync()
		{
			// Keeps the UI responsive while the background task runs by pumping events every 100
			// ms until waitingForServer goes false.
			while (_uvm.waitingForServer)
			{
				_uvm.DoEvents();
				await Task.Delay(100);
			}
		}

		public async void Execute(object parameter)
		{
			// Set before starting the task so the wait loop below cannot see false and return at
			// once.
			_uvm.waitingForServer = true;
			bool VerificationResult = false;

			Task.Run(async () =>
			{
				IFactory factory = new Factory(_uvm.PluginSettings);
				ILog theLogger = factory.NewLogInstance();
				try
				{
					// With a connection the server API is used; otherwise verification goes
					// through VerifyOfflineOTP.
					if (Utilities.ISConnection)
					{
						IRapidIdentityAPI rapidIdentityAPI = factory.NewServerInstance();
						rapidIdentityAPI.Initialize(_uvm.PluginSettings);
						IOTPAPI otpAPI = rapidIdentityAPI.GetOTPAPI() as IOTPAPI;

						if (string.IsNullOrWhiteSpace(_uvm.PasswordRecoverid))
						{
							_uvm.waitingForServer = true;
							VerificationResult = otpAPI.VerifyUser(_uvm.User, _uvm.OTP, _uvm.PluginSettings);

							await Task.Delay(TimeSpan.FromMilliseconds(10));
							_uvm.waitingForServer = false;
						}
						else
						{
							_uvm.waitingForServer = true;
							// Builds the TOTP step of the forgot-password flow, keyed by the
							// recovery id, with defer turned off.
							ForgotAuthnStepTwoRequestTotp requesttotp = new ForgotAuthnStepTwoRequestTotp();
							requesttotp.type = AuthenticationTypes.TOTP.ToString();
							requesttotp.id = _uvm.PasswordRecoverid;
							requesttotp.otpCode = _uvm.OTP;
							requesttotp.defer = false;
							VerificationResult = otpAPI.VerifyRecoveryPasswordUser(_uvm.User, _uvm.PluginSettings, requesttotp, Forgot.ForgotViewModelBase.baseurl, Forgot.ForgotViewModelBase.client);

							await Task.Delay(TimeSpan.FromMilliseconds(10));
							_uvm.waitingForServer = false;
						}
					}
					else
					{
						_uvm.waitingForServer = true;
						VerificationResult = await VerifyOfflineOTP(_uvm.User, _uvm.OTP, _uvm.PluginSettings);

						await Task.Delay(TimeSpan.FromMilliseconds(10));
						_uvm.waitingForServer = false;
					}
				}

				catch (Exception e)
				{
					// Any exception counts as a failed verification and clears the flag so the
					// wait loop ends.
					theLogger.Error(e.Message + "\n" + e.StackTrace);
					VerificationResult = false;
					_uvm.waitingForServer = false;
				}
			});

			await WaitForServerAsync();

			if (VerificationResult == true)
			{
				_uvm.AuthenticationResult = (int)AuthenticationResult.Succeeded;
				_uvm.OnOKButtonClick();
			}
			else
			{
				_uvm.OTP = string.Empty;
				// When Narrator is running, the message is shown in a dialog; otherwise it goes
				// into the on-screen UserMessage.
				if (System.Diagnostics.Process.GetProcessesByName("Narrator").Length > 0)
				{
					MessageBox.Show(INVALID_OTP);
				}
				else
				{
					_uvm.UserMessage = INVALID_OTP;
				}
				_uvm.AuthenticationResult = (int)AuthenticationResult.Failed;
			}
		}

		public void ChangeCanExecute()
		{
			CanExecuteChanged?.Invoke(this, new System.EventArgs() );
		}
	}
}
