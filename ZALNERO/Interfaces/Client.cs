using System;

namespace ZALNERO.Interfaces
{
    /// <summary>
    /// Receives and supplies the state of the host (the credential provider or CredUI).
    /// </summary>
    public interface ICallback
    {
        void GetCurrentState(ISettings state);
        void NotifyStateChange(ISettings state);
    }

    /// <summary>
    /// Marks a tile (credential) of the Windows credential provider.
    /// </summary>
    public interface IWindowsCPCredential
    {
    }

    /// <summary>
    /// The client flow that signs a user in.
    /// </summary>
    public interface IAuthentication
    {
        bool AuthenticateAnyUser(IUser user, string uiPlatformName = "");
        bool AuthenticateThisUser(IUser user, string uiPlatformName = "");
        bool AuthRequiredPolicy(IUser user, IAuthPolicy policy, string uiPlatformName = "");
        bool ElevateUser(IUser user, IAuthPolicies policies, string uiPlatformName = "");
        IUser PromptForExpiredPassword(IUser user, IFactory f, ISettings clientConfig, string uiPlatformName = "");

        /// <summary>
        /// Values a view model's AuthenticationResult takes.
        /// </summary>
        public static class AuthResult
        {
            public const int SUCCESS = 0;
            public const int FAILURE = 1;
            public const int CANCELLED = 2;
            public const int ERROR_CANNOT_COMPLETE = 3;
        }
    }

    public interface IRapidIdentityClient
    {
        void SetCallback(ICallback callback);
        void GetCurrentUser(IUser user);
        string VersionInformation();
        void GetConfiguration(ISettings settings);
        void SetConfiguration(ISettings settings);
        bool SuspendPassiveAuthWorkflow(bool enabled);
        bool IsPassiveAuthWorkflowSuspended();
    }

    /// <summary>
    /// The identity server's REST client and the method APIs it hands out.
    /// </summary>
    public interface IRapidIdentityAPI
    {
        void Initialize(ISettings settings);
        void GetWorkstationPolicies(string workstationID, ISettings policies);
        void GetUserPolicies(IUser user, IAuthPolicies workstationPolicies);
        void ExchangeClaimForPassword(IUser user);
        void ExchangeClaimForToken(IUser user);
        void ProtectLocalPassword(IUser user);
        IUser GetUserCurrentState(IUser user, ISettings settings);
        bool GetUserLockState(IUser user);
        void ForgotPasswordStepOneRequest(IUser user, ISettings settings, string id);
        String getErrorReasonForServerFailure(Exception e);
        String getErrorReasonForServerFailure(String errorMessage);
        Object GetBluetoothAPI();
        Object GetFingerprintAPI();
        Object GetHideezAPI();
        Object GetOTPAPI();
        Object GetPasswordAPI();
        Object GetDuoAPI();
        Object GetClaimAPI();
        Object GetForgotAPI();
        Object GetForgotUsernameAPI();
        Object GetPictographAPI();
        Object GetPingMeAPI();
        Object GetProxCardAPI();
        Object GetQRCodeAPI();
        Object GetSmartCardAPI();
        Object GetSMSAPI();
        Object GetEmailAPI();
        Object GetConfigAPI();
        Object GetFidoAPI();
        Object GetPortalAPI();
        Object GetAgreementAPI();
    }

    /// <summary>
    /// The offline enrollment services (TOTP and FIDO).
    /// </summary>
    public interface IEnrollment
    {
        void Initialize(ISettings settings);
        Object GetTotpService();
        Object GetFidoService();
    }
}
