/*
 * Handles the user picking an authentication method on the prompt view model. It shows the
 * spinner, pauses the inactivity timer, and in password recovery may first send a forgot-password
 * step-one request to the server. It then passes the chosen AuthMethod to the view model.
 */
using System;
using System.Windows.Input;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.CP
{
	class AuthenticateMethodSelectedCommand : ICommand
	{
		private UserAuthPromptViewModel _uvm = null;

		public AuthenticateMethodSelectedCommand(UserAuthPromptViewModel uvm)
		{
			_uvm = uvm;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			_uvm.IsSpinnerVisible = true;
			_uvm.waitingForServer = true;

			_uvm.StopInactivityTimer();
			IFactory factory = new Factory(_uvm.PluginSettings);
			ILog log = factory.NewLogInstance();

			try
			{
				AuthMethod am = parameter as AuthMethod;
				if (_uvm.IsPasswordRecovery)
				{
					IRapidIdentityAPI api = factory.NewServerInstance();
					ISettings cfgSettings = factory.CurrentConfiguration();
					api.Initialize(cfgSettings);
					if (_uvm.User.SessionAccount.GetSettingAsBool("useridentity", "ismfaforgotinqueue") == false)
					{
						api.ForgotPasswordStepOneRequest(_uvm.User, _uvm.PluginSettings, am.ForgotID);
					}
				}

				_uvm.OnAuthenticateMethodSelected(am);
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, and the spinner is hidden here.
				log.Debug("Received failure activating plugin : " + ex.ToString());
				_uvm.IsSpinnerVisible = false;
			}
			finally
			{
				// Runs on success and failure alike, so the wait flag is cleared and the timer
				// restarted even after an exception; the spinner is hidden only in the catch, so
				// on success it stays visible.
				_uvm.waitingForServer = false;
				_uvm.StartInactivityTimer();
			}
		}

		public void ChangeCanExecute()
		{
			CanExecuteChanged(this, new EventArgs());
		}
	}

}
