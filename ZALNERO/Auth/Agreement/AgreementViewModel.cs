/*
 * Lets the user answer an agreement. OK records the answer with the identity server on a worker
 * thread, sets the result, and closes the entry; Cancel closes it with the result set to
 * Cancelled. Record catches and logs any failure and treats it as not recorded.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Agreement
{
    /// <summary>
    /// OK records the user's answer to the agreement with the identity server and completes the
    /// entry; Cancel completes as cancelled.
    /// </summary>
    public class AgreementViewModel : AgreementViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            OKCommand = new Command(async () =>
            {
                waitingForServer = true;
                bool recorded = await Task.Run(() => Record());
                waitingForServer = false;
                // Succeeded needs both a recorded answer and acceptance, so a declined agreement
                // that was recorded still gives Failed.
                AuthenticationResult = (int)(recorded && accepted ? Interfaces.AuthenticationResult.Succeeded : Interfaces.AuthenticationResult.Failed);
                OnOKButtonClick();
            });
            CancelCommand = new Command(() =>
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                // Cancel closes through the same call as OK; only the result value differs.
                OnOKButtonClick();
            });
        }

        private bool Record()
        {
            IFactory factory = new Factory(_pluginSettings);
            try
            {
                IRapidIdentityAPI server = factory.NewServerInstance();
                server.Initialize(_pluginSettings);
                // If the returned API isn't an IAgreementAPI, the cast gives null and the next
                // call throws, which the catch turns into false.
                _AgreementAPI = server.GetAgreementAPI() as IAgreementAPI;
                return _AgreementAPI.VerifyUserAgreement(_user, _pluginSettings, userAgreementID, accepted);
            }
            catch (Exception e)
            {
                factory.NewLogInstance().Error(e.ToString());
                return false;
            }
        }

        protected override void OnButtonStateChange()
        {
        }
    }
}
