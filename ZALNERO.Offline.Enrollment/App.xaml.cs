/*
 * Decides which enrollment tabs the app shows. Each getter asks whether any cached offline policy
 * of the current user has an enabled method of that type, compared case-insensitively.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI.Database;

namespace ZALNERO.Offline.Enrollment
{
    /// <summary>
    /// The offline enrollment app. A tab is shown when the user's cached offline policies allow its method.
    /// </summary>
    public partial class App : Application
    {
        public bool GetTotpTabVisibility()
        {
            return IsMethodAllowedOffline("totp");
        }

        public bool GetFidoTabVisibility()
        {
            return IsMethodAllowedOffline("webauthn");
        }

        private static bool IsMethodAllowedOffline(string methodType)
        {
            IUser user = SharedUtility.GetCurrentUser();
            // A user never cached in the offline database has no UserID, so both tabs stay hidden
            // and no policies are queried.
            if (string.IsNullOrEmpty(user.UserID))
            {
                return false;
            }
            // Task.Run starts the async query on the thread pool before blocking, so its
            // continuations do not need the blocked calling thread.
            var policies = Task.Run(() => Database.GetPoliciesForAsync(user.UserID)).GetAwaiter().GetResult();
            // For "totp", a policy whose enabled method is named "TOTP" matches; a disabled method
            // of that name does not.
            return policies.Any(policy => policy.AuthMethods.Any(method => method.AuthMethodEnabled && method.AuthMethodName.Equals(methodType, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
