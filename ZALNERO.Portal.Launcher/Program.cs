/*
 * Opens a portal address in the default browser and then moves a one-time password into the
 * credential store. Main first reads the last logon provider from the registry and stops if it
 * equals a fixed GUID. It then finds a username, either from an encrypted launcher file or from
 * the sanitized Windows user name, and reads that user's encrypted URL file. It decrypts the URL
 * with the factory's crypto and opens it only if it is an absolute http or https address. Finally
 * it decrypts creds.txt under the public documents folder, deletes that folder and hands the
 * secret to CredentialManagerHelper. Most stages log and continue on failure, but a missing URL
 * file ends the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using ZALNERO.Helper.Windows;

namespace ZALNERO.Portal.Launcher
{
    class Program
    {
        internal static void Main(string[] args)
        {
            // The factory built from the configuration name supplies the log and every crypto
            // instance used below.
            IFactory factory = new ZALNERO.RapidIdentityAPI.Factory("Server.configuration");
            ILog log = factory.NewLogInstance();
            string provider = GetLastLoggedOnProviders(log);
            string ms_provider = "{60B78E88-EAD8-445C-9CFD-0B87F74EA6CD}";
            // The GUID match ignores case. On a match nothing is launched and no credentials are
            // read; a null registry result skips this test.
            if(!string.IsNullOrWhiteSpace(provider) && provider.ToUpper() == ms_provider.ToUpper())
            {
                log.Debug("MS Provider.");
                return;
            }
            log.Information("Start launcher");
            // These start empty so each later stage can test whether the stage before it produced
            // anything.
            string encodedUrl = "";
            string url = "";
            string secret = "";
            string encryptedCreds = "";

            try
            {
                string username = LoadUsernameFromPortalLauncherFile(factory, log);
                // Path.GetFileName keeps only the last segment, so a username such as "a\bob"
                // gives the file "bob.txt" inside the folder ...\a\bob.
                string fileName = username + ".txt";
                string userPath = Path.Combine(GetBaseFilePath(), username);
                string filePath = Path.Combine(userPath, Path.GetFileName(fileName));
                // A missing URL file returns here, so the credentials stage below is skipped as
                // well.
                if(!File.Exists(filePath))
                {
                    log.Error($"ZALNERO.Portal.Launcher: " +
                        $"{filePath} file not found.");
                    return;
                }
                encodedUrl = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                // A read failure only logs; encodedUrl stays empty and decryption is still
                // attempted.
                log.Error($"ZALNERO.Portal.Launcher: Error reading file {ex.Message}");
            }

            try
            {
                byte[] decUrl;
                var crypto = factory.NewDefaultCrypto();
                // The file text is turned back into bytes with the system default encoding before
                // unprotecting, and the result is decoded the same way.
                crypto.UnProtect(
                    Encoding.Default.GetBytes(encodedUrl), 
                    out decUrl);
                url = Encoding.Default.GetString(decUrl);
                // The plaintext bytes are wiped as soon as the string has been built from them.
                APISecurity.WipeArray(ref decUrl);
            } catch (Exception ex)
            {
                log.Error($"ZALNERO.Portal.Launcher: " +
                    $"Error decrypting file {ex.Message}");
            }

            // url stays empty whenever reading or decrypting failed, and both cases are reported
            // as a decrypt failure.
            if (!string.IsNullOrEmpty(url))
            {
                // Only absolute http or https addresses reach OpenBrowser, so a decrypted file
                // path or other scheme is never handed to the shell.
                if (IsWebAddress(url))
                {
                    OpenBrowser(url);
                    log.Information("Launch browser");
                }
                else
                {
                    log.Error($"ZALNERO.Portal.Launcher: " +
                        $"Portal address is not an http or https URL.");
                }
            }
            else
            {
                log.Error($"ZALNERO.Portal.Launcher: " +
                    $"Failed to decrypt URL.");
            }
            
            // This stage runs whether or not the browser was launched.
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                log.Information("ZALNERO.Portal.Launcher: WriteCred ApplicationData :" + appData);
                string cdDirectory = Path.Combine(appData, "creds");
                string cdPath = (Path.Combine(cdDirectory, "creds.txt"));

                // Without the creds folder no secret is read, secret stays empty, and the stored
                // password is left as it was.
                if (!Directory.Exists(cdDirectory))
                {
                    log.Information("ZALNERO.Portal.Launcher: Directory not exists :" + cdDirectory);
                }
                else
                {

                    // If the folder exists but creds.txt does not, this throws to the outer catch
                    // and the folder is not deleted.
                    encryptedCreds = File.ReadAllText(cdPath);

                    log.Information("ZALNERO.Portal.Launcher:Directory read :" + cdPath);
                    try
                    {
                        byte[] decSec;
                        factory.NewDefaultCrypto().UnProtect(Encoding.Default.GetBytes(encryptedCreds), out decSec);
                        secret = Encoding.Default.GetString(decSec);
                        APISecurity.WipeArray(ref decSec);
                        log.Information("ZALNERO.Portal.Launcher: Cred dycrypt successfully");
                    }
                    catch (Exception ex)
                    {
                        log.Information("ZALNERO.Portal.Launcher:Exception while decrypt Creds:" + ex.Message);
                    }

                    // The folder is removed recursively after any decrypt attempt, successful or
                    // not, so the stored secret is read at most once.
                    Directory.Delete(cdDirectory, true);
                    log.Information("ZALNERO.Portal.Launcher:Directory Deleted");
                }
            }
            catch (Exception ex)
            {
                log.Information("ZALNERO.Portal.Launcher: Exception while retrive creds from directory: " + ex.Message);
            }

            try
            {
                // Only a password read from creds.txt is stored; a launch without one keeps the
                // password stored before.
                if (!string.IsNullOrEmpty(secret))
                {
                    CredentialManagerHelper.SetCred(secret);
                }
            }
            catch (Exception)
            {
                log.Information("ZALNERO.Portal.Launcher: Failed to store creds into credentional manager.");
            }
            

        }

        public static string AppDataFolder()
        {
            return Environment.GetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "LOCALAPPDATA" : "Home");
        }

        public static ICredentials DefaultCredentials { get; }

        /// <summary>
        /// Returns the LastLoggedOnProvider string, or null when the key is missing, the value is
        /// absent or not a string, or the registry access throws.
        /// </summary>
        private static string GetLastLoggedOnProviders(ILog log)
        {
            try
            {
                // Opening the 64-bit view reads the same LogonUI key whether this process runs as
                // 32-bit or 64-bit.
                using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var reg = view64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI"))
                    {
                        if (reg != null)
                        {
                            var obj = reg.GetValue("LastLoggedOnProvider", null, RegistryValueOptions.None);
                            if (obj != null && obj is string)
                            {
                                return obj.ToString();
                            }
                            log.Debug("LastLoggedOnProvider value is either not found or is not a string in the Registry.");
                        }
                        else
                        {
                            log.Debug("LogonUI key is not found in the Registry.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Error retrieving LastLoggedOnProvider value: " + ex.Message);
            }
            return null;
        }


        private static bool IsWebAddress(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static void OpenBrowser(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute lets the system hand the URL to the default browser instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
            else
            {
                // Other platforms fall back to starting the URL directly.
                Process.Start(url);
            }
        }

        /// <summary>
        /// Both the username file and each per-user folder sit under this client folder inside
        /// CommonApplicationData.
        /// </summary>
        internal static string GetBaseFilePath()
        {
            return Path.Combine(
                // get C:\ProgramData\
                Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                // C:\ProgramData\RapidIdentity Client for Windows\
                "RapidIdentity Client for Windows");
        }

        private static string LoadUsernameFromPortalLauncherFile(IFactory factory, ILog log)
        {
            // Each character that is invalid in a file name becomes '-', so a user name "dom:ann"
            // yields "dom-ann" for use as a folder and file name.
            string defaultValue = Path
                .GetInvalidFileNameChars()
                .Aggregate(Environment.UserName,
                    (current, c) => current.Replace(c, '-'));
            string filePath = Path.Combine(
                GetBaseFilePath(),
                "portalLauncher.txt");
            if (!File.Exists(filePath))
            {
                // Without portalLauncher.txt the sanitized Windows user name is used.
                return defaultValue;
            }
            string encodedString = File.ReadAllText(filePath);
            string username = String.Empty;
            try
            {
                byte[] decString;
                factory.NewDefaultCrypto().UnProtect(System.Text.Encoding.Default.GetBytes(encodedString), out decString);
                username = System.Text.Encoding.Default.GetString(decString);
                APISecurity.WipeArray(ref decString);
            } catch (Exception ex)
            {
                // A decrypt failure also falls back to the sanitized name, so the caller always
                // gets a non-null username.
                username = defaultValue;
                log.Error($"ZALNERO.Portal.Launcher: " +
                    $"Error decrypting launcher file {ex.Message}");
            }
            return username;
        }
    }
}
