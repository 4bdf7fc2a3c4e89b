/*
 * Contract for checking a user against plugin settings, and for cancelling that check.
 */
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.PingMe
{
	public interface IPingMeAPI
	{
		bool VerifyUser(IUser _user, ISettings _settings);
		void CancelVerify();
	}
}
