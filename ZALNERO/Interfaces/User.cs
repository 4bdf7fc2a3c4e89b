using System.Collections.Generic;
using System.IO;

namespace ZALNERO.Interfaces
{
    /// <summary>
    /// The user being signed in: identity, session values and the policies passed.
    /// </summary>
    public interface IUser
    {
        string UserID { get; set; }
        string UserDisplayName { get; set; }
        int AuthMethodCount { get; set; }
        string MobileNumber { get; set; }
        bool? IsPasswordChange { get; set; }
        bool IsExpirationWarningEnabled { get; set; }
        int ExpirationWarningDays { get; set; }
        string KerberosName { get; set; }
        string UserPrincipalName { get; set; }
        string SamAccountName { get; set; }
        string AlternateEmail { get; set; }
        List<string> Usernames { get; set; }
        bool IsLocked { get; set; }
        bool IsDisabled { get; set; }
        void Clear();
        ISettings SessionAccount { get; }
        IAuthPolicies AuthenticatedWith { get; }
        List<IAuthPolicies> AuthPolicies { get; set; }
        List<IAuthPolicies> ForgotPolicies { get; set; }
        List<string> RoleIds { get; set; }
    }

    /// <summary>
    /// Which factor a method is: something the user knows, has or is.
    /// </summary>
    public enum PolicyType
    {
        Know,
        Have,
        Are
    }

    public interface IAuthPolicy
    {
        string riPolicyID { get; set; }
        string forgotPolicyID { get; set; }
        string PolicyID { get; set; }
        string PolicyDisplayName { get; set; }
        uint PolicyPriority { get; set; }
        string PolicyClassName { get; set; }
        bool Required { get; set; }
        bool Authenticated { get; set; }
        bool IsPassive { get; set; }
        bool IdentifiesUser { get; set; }
        bool CanChangeUser { get; set; }
        bool RequiresUI { get; set; }
        bool SupportsSelfEnrollment { get; set; }
        PolicyType PolicyKind { get; set; }
        string UIIconURL { get; set; }
        bool Enabled { get; set; }
        string MethodType { get; set; }
        bool? ExpirationWarningEnabled { get; set; }
        int? NumToChallenge { get; set; }
        int? NumToChoose { get; set; }
        bool? UseDefaultImagePool { get; set; }
        List<string> ImageIds { get; set; }
        bool? NativePingMe { get; set; }
        IAuthPlugin CreateInstance(string platform, IFactory factory);
        Stream GetUIIcon(uint width, uint height);
        bool LoadFromSettings(ISettings settings);
    }

    public interface IAuthPolicies
    {
        int Count { get; }
        string Name { get; set; }
        void Append(IEnumerator<IAuthPolicy> policies);
        bool Append(IAuthPolicy policy);
        bool Append(IAuthAgreement agreement);
        void Clear();
        IEnumerator<IAuthPolicy> GetEnumerator();
        IAuthPolicy GetPolicy(string ID);
        IAuthPolicy GetForgotPolicy(string ID);
        IAuthPolicy GetPolicyByMethod(string method);
        IAuthAgreement GetAgreement();
        void Load(IEnumerator<IAuthPolicy> policies);
        bool PolicyExists(string ID);
        bool Remove(string ID);
    }

    public interface IAuthAgreement
    {
        string UserAgreementId { get; set; }
        string AgreementDisplayName { get; set; }
        string AgreementClassName { get; set; }
        bool Enabled { get; set; }
        string MethodType { get; set; }
        bool ShowUserAgreementEveryTime { get; set; }
        IAuthPlugin CreateInstance(string platform, IFactory factory);
    }
}
