/*
 * Runs QR-code sign-in: it builds the QR-code plugin and authenticates a fresh temporary user with
 * it. If the user's QR-code policy set has more than one method, a nested multi-factor prompt
 * opens; otherwise the set's user agreement may run. Every step reports 0 for success, 1 for
 * failure and 2 for cancel or error. On success the temporary user's identity and session settings
 * are copied into the view model's user before the OK handler runs. The helpers read the user and
 * _userPolicies fields, which Execute fills first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZALNERO.Helper.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.CP
{
	class QRCodeCommand : ICommand
	{
		private UserViewModel _uvm = null;
		protected IAuthPolicies _userPolicies = null;
		protected IUser user;
		protected IAuthPolicies workstationPolicyList = null;
		protected string AuthenticatedAgreementID = string.Empty;

		public QRCodeCommand(UserViewModel uvm)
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
			_uvm.BusySpinner.Visibility = Visibility.Visible;
			// Remove the failed message if the user is retrying
			_uvm.UserMessage.Visibility = Visibility.Hidden;
			_uvm.IsUIElementVisible = false;

			IFactory factory = new Factory(_uvm.PluginSettings);
			ILog log = factory.NewLogInstance();

			IAuthPolicy policy = _uvm.GetQRCodePluginClass(factory);

			IAuthPlugin _plugin = policy.CreateInstance(_uvm.DisplayPlatform, factory);

			workstationPolicyList = factory.NewAuthPolicies();

			// Workstation method list that CheckUserAgreement later searches for the QR-code
			// policy ID.
			PolicyHelper.PoliciesFromSettings(factory, workstationPolicyList, _uvm.PluginSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");

			_plugin.Initialize(_uvm.PluginSettings, _uvm.Callback);

			user = factory.NewUser();

			_uvm.StopInactivityTimer();

			// A plugin result other than 0, 1 or 2 matches no case below, so nothing is logged or
			// shown for it.
			int result = -1;

			try
			{
				try
				{
					// The flag is set only while the plugin runs; the finally block clears it and
					// uninitializes the plugin whatever the outcome.
					user.SessionAccount.SetSettingAsBool("useridentity", "ismainscreen", true);
					log.Debug("Activating qrCodeUI plugin...attempt");

					result = _plugin.AuthenticateUser(user);

					log.Debug(string.Format("Activating qrCodeUI plugin...complete with code {0}", result));

					// If the plugin is successfully authenticated, then check if there are additional security policies
					if (result == 0 && GetUserPolicy() == true)
					{
						// Check if the user has more than one security policy
						// Display the MFA screen if it has
						if (_userPolicies.Count > 1)
						{
							result = GetMFAPluginClass(_uvm.PluginSettings, policy);
						}
						// Otherwise show the user agreement
						else
						{
							result = ShowUserAgreement(policy);
						}
					}
				}
				catch (Exception ex)
				{
					log.Debug("Received failure activating plugin : " + ex.ToString());
					// Any exception, including one from the MFA or agreement step, is treated as a
					// cancel, so no failure message appears.
					result = 2;
				}
				finally
				{
					log.Debug("deactivating plug-in qrCodeUI");
					user.SessionAccount.SetSettingAsBool("useridentity", "ismainscreen", false);
					_plugin.UnInitialize();
				}

				switch (result)
				{
					case 0:
						log.Debug("User authenticated");

						// Copy the user information back to the
						// Authenticated user. This will be returned
						// to the application performing the login
						_uvm.User.AuthenticatedWith.Append(policy);
						_uvm.User.UserID = user.UserID;
						_uvm.User.UserDisplayName = user.UserDisplayName;
						_uvm.User.KerberosName = user.KerberosName;
						// The stream is rewound to position 0 so AppendSettings reads the exported
						// settings from the start.
						MemoryStream ms = new MemoryStream();
						user.SessionAccount.ExportSettings(string.Empty, ms);
						ms.Position = 0;
						_uvm.User.SessionAccount.AppendSettings(ms);
						_uvm.OnOKButtonClick();
						break;
					case 1:
						_uvm.UserMessage.Visibility = Visibility.Visible;
						log.Debug("User failed");
						break;
					case 2:
						log.Debug("User canceled");
						break;
				}
			}
			finally
			{
				_uvm.BusySpinner.Visibility = Visibility.Hidden;
				_uvm.IsUIElementVisible = true;

				// An empty list means no sign-in reached the view model's user, so a one-pixel
				// mouse move and back is sent and the timer restarted.
				if (_uvm.User.AuthenticatedWith.Count == 0)
				{
					log.Debug("activating system");
					WinAPI.mouse_event((uint)WinAPI.MouseEventFlag.Move, 1, 1, 0, 0);
					WinAPI.mouse_event((uint)WinAPI.MouseEventFlag.Move, -1, -1, 0, 0);
					log.Debug("reactivate inactivity timer");
					_uvm.StartInactivityTimer();
				}
			}
		}

		/// <summary>
		/// Stores the first policy set whose first policy has method type qrcode, compared
		/// case-insensitively. The inner break means only a set's first policy is checked, and
		/// empty sets are passed over. Returns false if no set matches.
		/// </summary>
		public bool GetUserPolicy()
		{
			foreach (IAuthPolicies Policies in user.AuthPolicies)
			{
				foreach (IAuthPolicy Policy in Policies)
				{
					if (!Policy.MethodType.Equals("qrcode", StringComparison.InvariantCultureIgnoreCase))
					{
						break;
					}
					_userPolicies = Policies;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Fetches this workstation's policies from the server and opens a nested prompt for the
		/// user, with the QR-code policy already counted as passed. OK maps to 0, Cancel to 2, and
		/// any other result to 1.
		/// </summary>
		public int GetMFAPluginClass(ISettings _pluginSettings, IAuthPolicy qrcode)
		{
			IFactory factory = new Factory(_pluginSettings);
			IRapidIdentityAPI _api = factory.NewServerInstance();
			ISettings localizedSettings = factory.NewConfiguration(null);
			ISettings cfgSettings = factory.CurrentConfiguration();
			_api.Initialize(cfgSettings);
			string workstationID = string.Empty;
			workstationID = cfgSettings.GetSettingAsString("Workstation", "WorkstationID");
			_api.GetWorkstationPolicies(workstationID, localizedSettings);
			IAuthPolicies workstationPolicyList = factory.NewAuthPolicies();
			PolicyHelper.PoliciesFromSettings(factory, workstationPolicyList, localizedSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");
			IWindowViewControl wvc = factory.InstantiateAPI("ZALNERO.Auth.dll;ZALNERO.Auth.UserAuthPrompt", _uvm.DisplayPlatform) as IWindowViewControl;
			user.AuthPolicies.Clear();
			((IVMUser)wvc).User = user;
			user.AuthenticatedWith.Append(_userPolicies.GetPolicy(qrcode.PolicyID));
			((IVMSetUserAuthPolicies)wvc).ApplyPolicies(workstationPolicyList, _userPolicies);
			((IVMSetUserAuthPolicies)wvc).ApplyPluginSettings(factory.CurrentConfiguration(), _uvm.Callback);

			WVCDialogResult dr = wvc.ShowDialog();

			if (dr == WVCDialogResult.OK)
				return 0;
			else if (dr == WVCDialogResult.Cancel)
				return 2;

			return 1;
		}

		/// <summary>
		/// True only when a matched set has an agreement and the workstation list loaded in Execute
		/// contains the QR-code policy ID.
		/// </summary>
		private bool CheckUserAgreement(IAuthPolicy _policy)
		{
			if (_userPolicies != null)
			{
				if (_userPolicies.GetAgreement() == null)
				{
					return false;
				}

				return (workstationPolicyList.PolicyExists(_policy.PolicyID) == true);
			}
			return false;
		}

		/// <summary>
		/// Runs the agreement's plugin on the temporary user, passing its ID and every-time flag
		/// through session settings that finally blanks again; on result 0 the agreement joins
		/// AuthenticatedWith.
		/// </summary>
		private bool AuthenticateByUserAgreement()
		{
			IFactory factory = new Factory(_uvm.PluginSettings);
			AuthMethod am = new AuthMethod();
			int result = -1;

			if (_userPolicies != null)
			{
				IAuthAgreement agreement = _userPolicies.GetAgreement();
				am.ID = agreement.UserAgreementId;
				AuthenticatedAgreementID = agreement.UserAgreementId;
				IAuthPlugin plugin = agreement.CreateInstance(_uvm.DisplayPlatform, factory);
				plugin.Initialize(_uvm.PluginSettings, _uvm.Callback);
				try
				{
					user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", agreement.UserAgreementId);
					user.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", agreement.ShowUserAgreementEveryTime);
					result = plugin.AuthenticateUser(user);
				}
				finally
				{
					plugin.UnInitialize();
					user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", "");
					user.SessionAccount.SetSettingAsString("useridentity", "useragreementeverytime", "");
				}
				if (result == 0)
				{
					user.AuthenticatedWith.Append(agreement);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns 0 when no agreement applies or it is accepted; otherwise it clears
		/// AuthenticatedWith and the stored ID and returns 2, which Execute treats as a cancel.
		/// </summary>
		private int ShowUserAgreement(IAuthPolicy qrcode)
		{
			if (CheckUserAgreement(qrcode) == true)
			{
				if (AuthenticateByUserAgreement() == false)
				{
					user.AuthenticatedWith.Clear();
					AuthenticatedAgreementID = string.Empty;
					return 2;
				}
			}
			return 0;
		}
	}

}
