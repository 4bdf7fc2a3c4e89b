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
}
