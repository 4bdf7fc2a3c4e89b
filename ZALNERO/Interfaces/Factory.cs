using System.IO;

namespace ZALNERO.Interfaces
{
    /// <summary>
    /// Creates the data objects and loads the configured client, server, log and plugin classes.
    /// </summary>
    public interface IFactory
    {
        IAuthPolicies NewAuthPolicies();
        IAuthPolicy NewAuthPolicy();
        IAuthAgreement NewAuthAgreement();
        IRapidIdentityClient NewClientInstance(string platformName = "");
        IAuthentication NewCredClientInstance(string platformName = "");
        ISettings NewConfiguration(Stream data = null);
        ISettings CurrentConfiguration();
        ILog NewLogInstance();
        IRapidIdentityAPI NewServerInstance();
        IEnrollment NewServiceInstance();
        IUser NewUser();
        object InstantiateAPI(string apiLibraryAndClassName, string platformName = "");
        ICrypto NewDefaultCrypto();
    }

    public interface IFactory2
    {
        ILocalAccountControl NewLocalAccountHelper(string valueName = "windows");
    }

    public interface ICrypto
    {
        string CryptoInfo { get; }
        void Protect(byte[] Unprotected, out byte[] Protected);
        void UnProtect(byte[] Protected, out byte[] Unprotected);
    }

    /// <summary>
    /// Result of CreateAccount: a new account is ACCT_OK (Created), an existing one NoChange.
    /// </summary>
    public enum AcctState
    {
        ACCT_OK = 0,
        Created = ACCT_OK,
        NoChange = 1
    }

    public interface ILocalAccountControl
    {
        bool Changepassword(string Username, string OldPassword, string NewPassword);
        AcctState CreateAccount(string Username, string Password);
        bool DeleteAccount(string Username);
    }
}
