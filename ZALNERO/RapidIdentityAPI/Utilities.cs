using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.IO;
using ZALNERO.Interfaces;
namespace ZALNERO.RapidIdentityAPI
{
    public static class Utilities
    {
        /// <summary>
        /// Empty means not yet resolved; it is filled lazily from the executing assembly's
        /// location.
        /// </summary>
        private static string _assemblyRootPath = string.Empty;

        // Returns true if connected to domain, otherwise offline mode.
        public static bool ISConnection = true;

        // Stores password of currently logged in local account.
        public static string LOCAL_PWD = string.Empty;

        // Stores username of currently logged in local account.
        public static string LOCAL_USERNAME = string.Empty;

        // Store Account Name of Local Account used to logged-in while machine was offline
        public static string DISCONNECTED_ACCOUNT_USERNAME = string.Empty;

        // Status to know if logged-in user is Local Account - (Used in Credential Provider and CUI Plugin)
        public static bool IS_LOCALACCOUNT = false;

        // Specify if a Default Domain is there in Configuration.
        public static string DEFAULT_DOMAIN = string.Empty;

        // used to know API is used to setting credential or not
        public static bool IS_SETTING_CP = false;

        // Used to know that API is just used to login credential via Password Expired Scenario or not. 
        public static bool IS_PASSWORD_EXPIRED_PROCESS = false;

        // Used to know that if a callback is already sent to Credential Provider/ CUI Plugin to proceed ChangePassword Scenario
        public static bool IS_PASSWORD_EXPIRED_PROCESS_COMPLETED = false;

        // Used to store Old Local Account Password used to Login in IA_CP
        public static string LOCAL_PWD_OLD = string.Empty;

        // Stores New Local Account Password for Change Password Scenario
        public static string LOCAL_PWD_NEW = string.Empty;

        // Stores Local/Domain User information
        public static IUser CurrentUserObj = null;

        // Used to know that Domain Account is connected or disconnected.
        public static bool IS_DOMAIN_CONNECTED = true;

        // Used to know that Api is used via CredUI
        public static bool IS_USAGE_SCENARIO_CREDUI = false;

        // Used to know that API is used to change session values like PIN
        public static bool IS_SESSION_CHANGE_PASSWORD = false;

        // To be used from LocalAccountControl and PasswordStorage
        public static bool IS_LAST_PASSWORD_CHANGE_SUCCESSFUL = true;

        /// <summary>
        /// Process-wide mutable state: every caller in the process shares these values.
        /// </summary>
        public static string LOCAL_PWD_Latest_OLD = string.Empty;

        // To store result of changing password in Offline AD sub module.
        public static uint AD_CHANGE_PASSWORD_RESULT = 0x0;

        /// <summary>
        /// CodeBase is a URI, so the path is unescaped before taking its directory, for example
        /// "%20" becomes a space.
        /// </summary>
        static void ResolveRootPath(ILog log)
        {
            if(log != null)
            {
                log.Debug(Utilities.GetCallingMethod() + " resolving code base with GetExecutingAssembly");
            }

            string codeBase = Assembly.GetExecutingAssembly().CodeBase;

            if (log != null)
            {
                log.Debug(Utilities.GetCallingMethod() + "  codeBase | " + codeBase);
            }

            UriBuilder uri = new UriBuilder(codeBase);

            string assemblyPath = Uri.UnescapeDataString(uri.Path);

            if (log != null)
            {
                log.Debug(Utilities.GetCallingMethod() + " assembly path | " + assemblyPath);
            }

            _assemblyRootPath = Path.GetDirectoryName(assemblyPath);
        }

        public static string InstallFolder(ILog log = null)
        {
            if(_assemblyRootPath.Length == 0)
            {
                if(log != null)
                {
                    log.Debug(Utilities.GetCallingMethod() + " resolving assembly root path");
                }

                ResolveRootPath(log);
            }

            if(log != null)
            {
                log.Debug(Utilities.GetCallingMethod() + " file location: " + _assemblyRootPath);
            }

            return _assemblyRootPath;
        }


        /// <summary>
        /// AssemblyResolve handler that probes the install folder for "&lt;simple name&gt;.dll";
        /// returning null lets normal resolution failure continue.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (_assemblyRootPath.Length == 0)
            {
                ResolveRootPath(null);
            }

            Assembly ResolvedAssembly = null;

            int commaIndex = args.Name.IndexOf(",");
            string assemblyName = commaIndex < 0 ? args.Name : args.Name.Substring(0, commaIndex);

            string ResolvePath = Path.Combine(_assemblyRootPath, assemblyName + ".dll");

            if (File.Exists(ResolvePath))
            {
                ResolvedAssembly = Assembly.LoadFrom(ResolvePath);
            }

            return ResolvedAssembly;
        }



        // Maintanance and Debug Methods

        public static string GetCallingMethod([CallerMemberName] string memberName = null)
        {
            return memberName;
        }
    }

}
