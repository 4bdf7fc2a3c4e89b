/*
 * Runs the portal launcher and the protocol handler entry points inside the test process, against
 * the identity server that the collection fixture starts, and checks which URL each one hands to
 * the browser command. The static constructor puts stubs/browser at the front of PATH and sets the
 * working directory once. Each test instance then points BROWSER_LOG at its own temp file, and
 * Opened polls that file to read the URLs back in the order they were opened. WriteProtected seeds
 * the launcher's encrypted input files, and StoreCredential seeds the credential that the handler
 * signs in with.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using CredentialManagement;
using Xunit;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Launcher = ZALNERO.Portal.Launcher.Program;
using Handler = ZALNERO.Protocol.Handler.Program;

namespace ZALNERO.Tests
{
    /// <summary>
    /// The portal launcher (037) and the protocol handler (038) as their Main runs them. They open
    /// URLs with xdg-open, here the stand-in in stubs/browser, which writes them to BROWSER_LOG.
    /// </summary>
    [Collection("IdentityServer")]
    public class LauncherTests
    {
        /// <summary>
        /// A new file name for each test instance, so URLs opened in one test never add to another
        /// test's line count.
        /// </summary>
        readonly string _opened = Path.Combine(Path.GetTempPath(), "opened-" + Guid.NewGuid() + ".txt");
        /// <summary>
        /// The OS user name with each character that is invalid in a file name replaced by '-'. For
        /// example, a '/' in the name becomes '-'. The credential target is this value followed by
        /// " cred".
        /// </summary>
        readonly string _user = Path.GetInvalidFileNameChars().Aggregate(Environment.UserName, (u, c) => u.Replace(c, '-'));
        /// <summary>
        /// Built from Server.configuration. It supplies the default crypto that WriteProtected
        /// encrypts with and the log instance passed to the handler.
        /// </summary>
        readonly IFactory _factory = new Factory("Server.configuration");
        /// <summary>
        /// Folder that holds the cached password file creds.txt. The first test asserts that the
        /// launcher removes the whole folder.
        /// </summary>
        readonly string _credsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "creds");

        /// <summary>
        /// Runs once before any test in this class. PATH and the current directory belong to the
        /// whole process, so these changes last for the rest of the run.
        /// </summary>
        static LauncherTests()
        {
            // Adds the browser folder, two levels above this source file's folder, ahead of the
            // rest of PATH with ':' as the separator, so xdg-open is found there first.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(SourceDir(), "../../stubs/browser")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            // With no install location in the registry, 038 reads Server.configuration from the working directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Taking the fixture makes xUnit start the shared identity server before any test here
        /// runs.
        /// </summary>
        public LauncherTests(IdentityServerFixture ids)
        {
            // BROWSER_LOG is process-wide, so each test redirects it to its own file before
            // anything opens a URL.
            Environment.SetEnvironmentVariable("BROWSER_LOG", _opened);
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time, so this gives the folder of this source
        /// file, not the folder of the test binary.
        /// </summary>
        static string SourceDir([CallerFilePath] string source = "") => Path.GetDirectoryName(source);

        // As 029 writes its files: the text protected with the default crypto, kept as Encoding.Default text.
        void WriteProtected(string path, string text)
        {
            // Creates missing parent folders, such as the per-user alice folder under the base
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Protect returns the ciphertext through the out array.
            _factory.NewDefaultCrypto().Protect(Encoding.Default.GetBytes(text), out byte[] encrypted);
            // The ciphertext bytes are decoded with Encoding.Default and written as text, not as
            // raw bytes.
            File.WriteAllText(path, Encoding.Default.GetString(encrypted));
        }

        // The last URL opened, once "lines" URLs are.
        string Opened(int lines = 1)
        {
            // Checks up to 50 times, 100 ms apart, for about 5 s, until the file exists and has at
            // least that many lines. If it times out, the read below throws when the file was
            // never written.
            for (int i = 0; i < 50 && (!File.Exists(_opened) || File.ReadAllLines(_opened).Length < lines); i++) Thread.Sleep(100);
            // Returns the last line trimmed of whitespace. With lines = 2 this is the second URL
            // opened.
            return File.ReadAllLines(_opened).Last().Trim();
        }

        /// <summary>
        /// Uses the same target as the assertions, the sanitised user name plus " cred".
        /// </summary>
        void StoreCredential(string username, string password)
        {
            using (var cred = new Credential { Target = _user + " cred", Username = username, Password = password })
                cred.Save();
        }

        [Fact]
        public void LauncherOpensTheStoredPortalUrlAndStoresTheCachedPassword()
        {
            // All launcher files go under the launcher's own base path, so the finally block can
            // remove just the ones written here.
            string baseDir = Launcher.GetBaseFilePath();
            try
            {
                // portalLauncher.txt names the user, and that user's folder holds alice.txt with
                // the portal URL.
                WriteProtected(Path.Combine(baseDir, "portalLauncher.txt"), "alice");
                WriteProtected(Path.Combine(baseDir, "alice", "alice.txt"), "https://portal.test/tokenLogin?token=t-1");
                WriteProtected(Path.Combine(_credsDir, "creds.txt"), "Alice#2024pass");
                Launcher.Main(new string[0]);

                Assert.Equal("https://portal.test/tokenLogin?token=t-1", Opened());
                // After the cached password has been read, the whole creds folder is gone, and the
                // password is now in the credential store.
                Assert.False(Directory.Exists(_credsDir));
                var cred = new Credential { Target = _user + " cred" };
                Assert.True(cred.Load());
                Assert.Equal("Alice#2024pass", cred.Password);

                // A later launch finds no creds.txt and leaves the stored credential (here as the launcher stores it
                // when alice runs it), with which 038 signs in.
                StoreCredential("alice", "Alice#2024pass");
                Launcher.Main(new string[0]);
                // Waiting for two lines keeps the first run's URL from satisfying this assertion.
                Assert.Equal("https://portal.test/tokenLogin?token=t-1", Opened(2));
                // The handler opens a third URL. The server's page for it names the signed-in user
                // in parentheses.
                Handler.HandleProtocolUrl("ia.protocol.handler://rilogin/", _factory.NewLogInstance());
                using (var http = new HttpClient())
                    Assert.Contains("(alice)", http.GetStringAsync(Opened(3)).Result);
            }
            finally
            {
                // Runs even when an assertion fails. The stored credential is left in place.
                Directory.Delete(Path.Combine(baseDir, "alice"), true);
                File.Delete(Path.Combine(baseDir, "portalLauncher.txt"));
            }
        }

        [Fact]
        public void LauncherWithNoFilesOpensNothing()
        {
            // With no launcher files present, Main opens nothing, so the log file is never
            // created.
            Launcher.Main(new string[0]);
            Assert.False(File.Exists(_opened));
        }

        [Fact]
        public void HandlerSignsInWithTheStoredCredentialAndOpensTheTokenLogin()
        {
            // Seeds the credential directly, as the launcher would store it.
            StoreCredential("alice", "Alice#2024pass");
            // A cached password that does not decrypt leaves the stored one.
            Directory.CreateDirectory(_credsDir);
            // Plain text, not the protected form that WriteProtected produces.
            File.WriteAllText(Path.Combine(_credsDir, "creds.txt"), "not protected");
            // rilogin is the host the handler acts on. HandlerIgnoresAnotherUrl shows that another
            // host opens nothing.
            Handler.HandleProtocolUrl("ia.protocol.handler://rilogin/", _factory.NewLogInstance());

            string url = Opened();
            // Only the prefix is checked, because the server issues a different token for each
            // sign-in.
            Assert.Contains("/tokenLogin?token=", url);
            using (var http = new HttpClient())
                Assert.Contains("(alice)", http.GetStringAsync(url).Result);
        }

        [Fact]
        public void HandlerWithAWrongPasswordGetsNoToken()
        {
            StoreCredential("alice", "not-her-password");
            Handler.HandleProtocolUrl("ia.protocol.handler://rilogin/", _factory.NewLogInstance());
            // A refused sign-in still opens the token login URL, with an empty token value.
            Assert.EndsWith("/tokenLogin?token=", Opened());
        }

        [Fact]
        public void HandlerIgnoresAnotherUrl()
        {
            // Any host other than rilogin is ignored, so no URL is opened.
            Handler.HandleProtocolUrl("ia.protocol.handler://other/", _factory.NewLogInstance());
            Assert.False(File.Exists(_opened));
        }
    }
}
