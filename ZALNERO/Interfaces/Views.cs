using System;

namespace ZALNERO.Interfaces
{
    /// <summary>
    /// A method's window or page, run by the client flow.
    /// </summary>
    public interface IAuthPlugin
    {
        int Initialize(ISettings settings, ICallback callback);
        int AuthenticateUser(IUser user);
        int EnrollUser(IUser user);
        void UnInitialize();
    }

    public enum WVCDialogResult
    {
        OK,
        Cancel,
        NEXT
    }

    public interface IWindowViewControl
    {
        WVCDialogResult ShowDialog();
    }

    public interface IVMUser
    {
        IUser User { get; set; }
    }

    public interface IVMUserEvent
    {
        event EventHandler EntryComplete;
    }

    public interface IVMSetUserAuthPolicies
    {
        string DisplayPlatform { get; set; }
        void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies);
        void ApplyPluginSettings(ISettings pluginSettings, ICallback callback);
    }

    public interface IVMAuthenticationResult
    {
        int AuthenticationResult { get; set; }
    }

    /// <summary>
    /// The device a method (Duo) authenticates with.
    /// </summary>
    public interface IVMAuthenticationDevice
    {
        string SelectedDevice { get; set; }
        string Number { get; set; }
        int? SmsNextCode { get; set; }
    }

    /// <summary>
    /// What a method's view model sets as its AuthenticationResult and its plugin returns.
    /// </summary>
    public enum AuthenticationResult
    {
        Unassigned = -1,
        Succeeded = 0,
        Failed = 1,
        Cancelled = 2,
        Error = 3,
        HardFailure = 4,
        Failback = 5,
        FailedRetry = 6,
        ServerConnectionError = 7,
        MissingMethodError = 8,
        TimedOut = 9
    }
}
