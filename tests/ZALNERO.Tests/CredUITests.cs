/*
 * Drives the CredUI sign-in forms end to end against the shared identity-server fixture: each test
 * hands Drive a call that opens the forms modally and a list of steps. Drive runs a 100 ms
 * WinForms timer. On each tick it takes the newest visible form that is not a Spinner and tries
 * only the first queued step on it. Steps built by On apply only when the form's type name, and
 * any label text given, match, so each step waits for its own form and the steps run strictly in
 * order. Offline is registered once for the connection-check address and lets a test make that
 * check fail. SignIn starts the sign-in through the CredUI client, and Serialize starts it through
 * the credential provider tile and reads the user name back out of the logon it serializes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CredentialProvider.Interop;
using OtpNet;
using Xunit;
using ZALNERO.Auth.CredUI;
using ZALNERO.Auth.CredUI.CP;
using ZALNERO.Auth.CredUI.CP.BasePlugin;
using ZALNERO.CredentialProvider;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;
using ZALNERO.RapidIdentityAPI.Encryption;

namespace ZALNERO.Tests
{
    /// <summary>
    /// Sign-in through the CredUI forms as CredAPI shows them (under Xvfb). A timer on the forms' thread
    /// plays each step on the top form: it fills the controls and posts the button click.
    /// </summary>
    [Collection("IdentityServer")]
    public class CredUITests
    {
        /// <summary>A step acts on the top form and tells whether it applied.</summary>
        delegate bool Step(Form form);

        /// <summary>
        /// Shared through the IdentityServer collection; tests read from it the last SMS or e-mail
        /// code it issued and bob's password.
        /// </summary>
        readonly IdentityServerFixture _ids;
        readonly IFactory _factory = new Factory();

        public CredUITests(IdentityServerFixture ids)
        {
            _ids = ids;
        }

        static CredUITests()
        {
            // Prefix registration is process-wide and lasts for the process, so every
            // WebRequest.Create for this address, in any test, goes through Offline; while On is
            // false, Offline passes the request to WebRequest.CreateDefault, which uses the
            // scheme's default creator rather than the registered prefix.
            WebRequest.RegisterPrefix(new Factory().CurrentConfiguration().GetSettingAsString("Communications", "ConnectionCheckURL"), new Offline());
        }

        /// <summary>While On, 029's connection check cannot fetch its address: the server is unreachable.</summary>
        sealed class Offline : IWebRequestCreate
        {
            /// <summary>
            /// Static and shared by all tests; the tests that set it clear it in their finally
            /// blocks.
            /// </summary>
            public static bool On;
            public WebRequest Create(Uri uri) => On ? throw new WebException("offline") : WebRequest.CreateDefault(uri);
        }

        /// <summary>Acts on the top form once it is the named form and shows the label text "when" (if given).</summary>
        static Step On(string name, Action<Form> act, string when = null) => form =>
        {
            // Example: for On("PasswordPlugin", act, "Invalid"), the step returns false while the
            // form shows no label containing "Invalid", so it waits for the failed attempt's
            // message instead of acting on the form still open from the first try.
            if (form.GetType().Name != name || (when != null && !Controls<Label>(form).Any(l => l.Text.Contains(when)))) return false;
            act(form);
            return true;
        };

        /// <summary>
        /// Only Panel containers are searched, which includes FlowLayoutPanel and TableLayoutPanel.
        /// A parent's own controls come before those inside its panels, each in Controls order;
        /// Type and the challenge test depend on that order.
        /// </summary>
        static IEnumerable<T> Controls<T>(Control parent) =>
            parent.Controls.OfType<T>().Concat(parent.Controls.OfType<Panel>().SelectMany(Controls<T>));

        static void Type(Form form, params string[] texts)
        {
            List<TextBox> boxes = Controls<TextBox>(form).ToList();
            // Texts fill the boxes in order; boxes beyond the texts keep their text, and more
            // texts than boxes throws.
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
        }

        // Posted, so that the timer's tick ends before the click opens the next modal form.
        static void Click(Form form, string text)
        {
            // First throws if no button carries exactly this text.
            Button button = Controls<Button>(form).First(b => b.Text == text);
            form.BeginInvoke((Action)button.PerformClick);
        }

        // Return released in the box (the box raises KeyUp), posted as Click is.
        static void Return(TextBox box) => box.BeginInvoke((Action)(() =>
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) })));

        static Step Choose(string policy, string method = null) => On(nameof(UserAuthPage), page =>
        {
            List<ComboBox> boxes = Controls<ComboBox>(page).ToList();
            // The first combo box is taken as the policy list and the second as the method list,
            // by their order in Controls; the method is set only when one is given, as "TOTP" is.
            boxes[0].SelectedItem = policy;
            if (method != null) boxes[1].SelectedItem = method;
            Click(page, "Submit");
        });

        static Step UserName(string name) => On(nameof(UserNamePage), page =>
        {
            Type(page, name);
            Click(page, "Submit");
        });

        /// <summary>Fills the form's boxes and submits.</summary>
        static Step Enter(string name, string when, Func<string[]> texts) => On(name, form =>
        {
            // texts is called only when the form matches, so a TOTP code or the server's latest
            // code is read at typing time, not when the step list is built.
            Type(form, texts());
            Click(form, "Submit");
        }, when);

        static Step Enter(string name, string when, params string[] texts) => Enter(name, when, () => texts);

        static Step Press(string name, string button, string when = null) => On(name, form => Click(form, button), when);

        /// <summary>
        /// Runs the steps on the forms that "run" shows, and gives up (cancelling every form) after 40 s.
        /// </summary>
        static bool Drive(Func<bool> run, params Step[] steps)
        {
            var queue = new Queue<Step>(steps);
            var clock = Stopwatch.StartNew();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Application.OpenForms lists forms in opening order, so the last visible one
                    // is the newest; Spinner forms are skipped, so steps see the form underneath
                    // them.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !(f is Spinner));
                    // Closing each open form ends run's modal dialogs so that it can return; the
                    // steps still queued then fail Assert.Empty.
                    if (clock.Elapsed.TotalSeconds > 40)
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
                    }
                    else if (top != null && queue.Count > 0 && queue.Peek()(top))
                    {
                        // At most one step is played per tick; a step that returns false stays at
                        // the head and is tried again 100 ms later.
                        queue.Dequeue();
                    }
                };
                timer.Start();
                // The timer runs on this thread and ticks only while run's modal forms pump
                // messages; a run that returns without showing a form leaves every step unplayed.
                bool result = run();
                // Every step must have been played; a test that ends early fails here even when
                // run's result is as expected.
                Assert.Empty(queue);
                return result;
            }
        }

        /// <summary>The CredUI sign-in as the credential provider starts it.</summary>
        bool SignIn(IUser user, params Step[] steps) => Drive(() => _factory.NewCredClientInstance("").AuthenticateAnyUser(user, ""), steps);

        /// <summary>The CredUI sign-in as the logon host drives 029's tile: the user name it serializes, or null.</summary>
        string Serialize(params Step[] steps)
        {
            var provider = new CredentialProvider.CredentialProvider();
            // The CredUI scenario is set before the tile is fetched; the HRESULTs of these setup
            // calls are not checked.
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0);
            provider.GetCredentialAt(0, out ICredentialProviderCredential tile);
            tile.SetSelected(out _);
            _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION serialization = default;
            // Only S_OK counts as success; serialization is filled by that call, and a false
            // result from Drive gives null.
            if (!Drive(() => tile.GetSerialization(out _, out serialization, out _, out _) == HRESULT.S_OK, steps)) return null;
            // UserName's Buffer holds an offset from the start of the serialized block, not a
            // pointer, hence IntPtr.Add; Length counts bytes, so "alice" has Length 10, which
            // gives 5 characters.
            var user = Marshal.PtrToStructure<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>(serialization.rgbSerialization).Logon.UserName;
            return Marshal.PtrToStringUni(IntPtr.Add(serialization.rgbSerialization, (int)user.Buffer), user.Length / 2);
        }

        string Password(IUser user)
        {
            // The password is kept protected in the session settings; it is unprotected with the
            // factory's default crypto and decoded with Encoding.Default, which for the ASCII
            // passwords here gives the same text.
            _factory.NewDefaultCrypto().UnProtect(user.SessionAccount.GetSettingAsBytes("useridentity", "password"), out byte[] password);
            return Encoding.Default.GetString(password);
        }

        /// <summary>
        /// Uses OtpNet's defaults: 30 s step, 6 digits, SHA-1, on the current time.
        /// </summary>
        static string Totp(string seed) => new Totp(Base32Encoding.ToBytes(seed)).ComputeTotp();

        [Fact]
        public void PasswordWrongThenRightSignsIn()
        {
            IUser user = _factory.NewUser();
            Assert.True(SignIn(user, UserName("alice"), Choose("Password"),
                Enter(nameof(PasswordPlugin), null, "wrong"), Enter(nameof(PasswordPlugin), "Invalid", "Alice#2024pass")));
            // The sign-in writes the chosen user name and the protected password into the user's
            // session settings.
            Assert.Equal("alice", user.SessionAccount.GetSettingAsString("useridentity", "username"));
            Assert.Equal("Alice#2024pass", Password(user));
        }

        [Fact]
        public void TotpWrongThenRightThenPasswordOfTheSamePolicy()
        {
            IUser user = _factory.NewUser();
            // After the right code, the policy page comes back for the same policy's next method;
            // pressing Submit keeps the selection and leads to the password form.
            Assert.True(SignIn(user, UserName("alice"), Choose("Password and authenticator code", "TOTP"),
                Enter(nameof(TOTPPlugin), null, "000000"), Enter(nameof(TOTPPlugin), "Failed", () => new[] { Totp("MFWGSY3FFV2G65DQFVZWKZLEFUYDAMBR") }),
                Press(nameof(UserAuthPage), "Submit"), Enter(nameof(PasswordPlugin), null, "Alice#2024pass")));
            Assert.Equal("Alice#2024pass", Password(user));
        }

        [Fact]
        public void SmsCodeWrongThenRightAndClaimsExchangedForThePassword()
        {
            IUser user = _factory.NewUser();
            // The fixture is asked for the code only after "Invalid" shows, by which time the code
            // it sent is the latest.
            Assert.True(SignIn(user, UserName("alice"), Choose("Text message"), Enter(nameof(SMSPlugin), null, "000000"),
                Enter(nameof(SMSPlugin), "Invalid", () => new[] { _ids.LastCode("sms", "alice") })));
            Assert.Equal("Alice#2024pass", Password(user));
        }

        [Fact]
        public void EmailCodeWrongThenRight()
        {
            // The user's e-mail policy also holds an agreement, which CredUI does not show, so the
            // plugin is run as the authentication page runs it.
            IUser user = _factory.NewUser();
            user.SessionAccount.SetSettingAsString("useridentity", "username", "alice");
            IRapidIdentityAPI server = _factory.NewServerInstance();
            server.Initialize(_factory.CurrentConfiguration());
            IAuthPolicies workstation = _factory.NewAuthPolicies();
            // The last argument is a composite format; with {0:X2} an index of 10 would give
            // Workstation/method0A.
            PolicyHelper.PoliciesFromSettings(_factory, workstation, _factory.CurrentConfiguration(), "Workstation", "KeyCount", "Workstation/method{0:X2}");
            server.GetUserPolicies(user, workstation);
            // InitializePlugin takes the policy's index in the user's own list, together with the
            // method to run.
            int policy = user.AuthPolicies.FindIndex(p => p.Name == "E-mail code and agreement");
            Assert.True(Drive(() => PluginManager.InitializePlugin(user, server, new KeyValuePair<int, AuthenticationType>(policy, AuthenticationType.Email)),
                Enter(nameof(EmailPlugin), null, "000000"), Enter(nameof(EmailPlugin), "Invalid", () => new[] { _ids.LastCode("email", "alice") })));
        }

        // The wrong answers go by the Submit button, the right ones by Return in the last box.
        [Fact]
        public void ChallengeAnswersWrongThenRight()
        {
            var answers = new Dictionary<string, string> { ["First pet's name?"] = "rex", ["City of birth?"] = "springfield", ["Favourite colour?"] = "green" };
            // The right answers are picked by question label, in label order: labels "City of
            // birth?" then "Favourite colour?" put "springfield" in the first box and "green" in
            // the second, which holds only while labels and boxes share the same order.
            Assert.True(SignIn(_factory.NewUser(), UserName("alice"), Choose("Challenge questions"), Enter(nameof(PortalPlugin), null, "x", "y"),
                On(nameof(PortalPlugin), f => { Type(f, Controls<Label>(f).Where(l => answers.ContainsKey(l.Text)).Select(l => answers[l.Text]).ToArray()); Return(Controls<TextBox>(f).Last()); }, "Failed")));
        }

        [Fact]
        public void DuoPushDeniedThenPasscodeWrongThenRight()
        {
            // A cancelled passcode form sends nothing: no failure shows in the 2 s after it.
            Stopwatch cancelled = null;
            string shown = null;
            Step cancel = Press(nameof(TOTPPlugin), "Cancel");
            // The fourth step starts the stopwatch only when the cancel applied, since &&
            // short-circuits and the != null test is always true. The fifth step reads cancelled,
            // which the fourth step has set before it because steps run in order. It then records
            // DuoPlugin's labels before it reopens the passcode form.
            Assert.True(SignIn(_factory.NewUser(), UserName("bob"), Choose("Duo push"), Press(nameof(DuoPlugin), "Send me a Push"),
                Press("PushDuoPlugin", "Cancel", "Failed"), Press(nameof(DuoPlugin), "Enter a Passcode"),
                form => cancel(form) && (cancelled = Stopwatch.StartNew()) != null,
                form => cancelled.Elapsed.TotalSeconds > 2 && On(nameof(DuoPlugin), f => { shown = string.Concat(Controls<Label>(f).Select(l => l.Text)); Click(f, "Enter a Passcode"); })(form),
                Enter(nameof(TOTPPlugin), null, "000000"),
                Press(nameof(DuoPlugin), "Enter a Passcode", "Failed"), Enter(nameof(TOTPPlugin), null, "135790")));
            // shown holds every label of the Duo form more than 2 s after the cancel; no "Failed"
            // among them means the cancelled passcode sent nothing.
            Assert.DoesNotContain("Failed", shown);
        }

        [Fact]
        public void DuoSmsCodeWrongThenPushAllowed()
        {
            // The SMS form is waited on by its label: the code is typed once "has been sent"
            // shows, the form is cancelled once "Invalid" shows, and the push is sent once the Duo
            // form shows "Failed".
            Assert.True(SignIn(_factory.NewUser(), UserName("alice"), Choose("Duo push"), Press(nameof(DuoPlugin), "Send SMS"),
                Press("SMSDuoPlugin", "Send SMS"), Enter("SMSDuoPlugin", "has been sent", "000000"), Press("SMSDuoPlugin", "Cancel", "Invalid"),
                Press(nameof(DuoPlugin), "Send me a Push", "Failed")));
        }

        [Fact]
        public void PingMeDeniedForBobApprovedForAlice()
        {
            // Pressing Cancel on the policy page ends the sign-in, so SignIn gives false. For
            // alice no step follows Choose, because the PingMe form needs no input before it
            // succeeds.
            Assert.False(SignIn(_factory.NewUser(), UserName("bob"), Choose("PingMe"), Press(nameof(PingMePlugin), "Cancel", "Failed"), Press(nameof(UserAuthPage), "Cancel")));
            Assert.True(SignIn(_factory.NewUser(), UserName("alice"), Choose("PingMe")));
        }

        // Offline the password form takes any password; the local account refuses a wrong one, and the
        // password cached at the online sign-in stays.
        [Fact]
        public void WrongOfflinePasswordLeavesTheCachedPassword()
        {
            // A new folder, named with a fresh Guid, for this test; the variable is process-wide.
            Environment.SetEnvironmentVariable("ACCOUNTS_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid()));
            string folder = ZALNERO.Portal.Launcher.Program.GetBaseFilePath(); // where 029 keeps its files
            try
            {
                // The online sign-in leaves alice's cached file, read next so it can be compared
                // after the offline attempt.
                Assert.Equal("alice", Serialize(UserName("alice"), Choose("Password"), Enter(nameof(PasswordPlugin), null, "Alice#2024pass")));
                string cached = File.ReadAllText(Path.Combine(folder, "alice", "alice.dat"));
                Offline.On = true;
                // Empty rather than null: the tile still returned S_OK, with an empty user name in
                // the serialization.
                Assert.Equal("", Serialize(UserName("alice"), Choose("Default Offline Password Policy"), Enter(nameof(PasswordPlugin), null, "wrong")));
                Assert.Equal(cached, File.ReadAllText(Path.Combine(folder, "alice", "alice.dat")));
            }
            finally
            {
                Offline.On = false;
                // ISConnection is a static flag of its own that clearing Offline does not reset,
                // so it is restored here for the tests that follow.
                Utilities.ISConnection = true;
                Directory.Delete(Path.Combine(folder, "alice"), true);
                File.Delete(Path.Combine(folder, "portalLauncher.txt"));
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "creds"), true);
            }
        }

        // Offline, bob's TOTP policy takes his password, then checks the code against the seed that 034
        // enrolled through 036, and the local account signs him in.
        [Fact]
        public void OfflineTotpEnrolledThroughTheServiceSignsBobIn()
        {
            Environment.SetEnvironmentVariable("ACCOUNTS_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid()));
            string folder = ZALNERO.Portal.Launcher.Program.GetBaseFilePath();
            try
            {
                // The online sign-in comes first so that bob has a local account and cached files
                // before going offline.
                Assert.Equal("bob", Serialize(UserName("bob"), Choose("Password"), Enter(nameof(PasswordPlugin), null, _ids.BobPassword)));
                // 034's TOTP tab: the user's new keys wrapped for him and the seed encrypted with them, stored as 036 stores them.
                string seed = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                // Keys are made, then a copy wrapped for "u-1002" is stored; the unwrapped keys
                // encrypt the seed.
                CryptoKeyObject keys = Encrypter.GenerateNewCryptographicKeys(), wrapped = Encrypter.EncryptCryptographicKey(keys, "u-1002");
                Assert.True(Database.SaveCryptographicKeyForAsync(new CryptographicKey { CryptographicKeyId = Guid.NewGuid().ToString("N"), UserId = "u-1002",
                    AesKey = Convert.ToBase64String(wrapped.AesKey), HmacKey = Convert.ToBase64String(wrapped.HmacKey) }).Result);
                // The Base32 seed is turned back into bytes before encryption; the cipher, IV and
                // MAC are each stored as Base64.
                CryptoDataObject encrypted = Encrypter.EncryptData(keys, Encrypter.FromBase32String(seed));
                Assert.True(Database.SaveAuthKeysForAsync(new TotpKey { TotpKeyId = Guid.NewGuid().ToString("N"), UserId = "u-1002",
                    Seed = Convert.ToBase64String(encrypted.CipherBytes), IV = Convert.ToBase64String(encrypted.IV), MAC = Convert.ToBase64String(encrypted.MAC) }).Result);
                Offline.On = true;
                // The offline policy asks for the password, returns to the policy page for its
                // next method, then takes the TOTP code, computed from the same seed at typing
                // time.
                Assert.Equal("bob", Serialize(UserName("bob"), Choose("Offline authenticator code"), Enter(nameof(PasswordPlugin), null, _ids.BobPassword),
                    Press(nameof(UserAuthPage), "Submit"), Enter(nameof(TOTPPlugin), null, "000000"), Enter(nameof(TOTPPlugin), "Failed", () => new[] { Totp(seed) })));
            }
            finally
            {
                Offline.On = false;
                Utilities.ISConnection = true;
                Database.DeleteTotpKeysForAsync("u-1002").Wait();
                Directory.Delete(Path.Combine(folder, "bob"), true);
                File.Delete(Path.Combine(folder, "portalLauncher.txt"));
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "creds"), true);
            }
        }

        [Fact]
        public void EmptyUserNameRefused()
        {
            // Starts true, so only the value read from the form can make the final assert pass.
            bool submitEnabled = true;
            Assert.False(SignIn(_factory.NewUser(), On(nameof(UserNamePage), page =>
            {
                // Three spaces: a name of only blanks must leave Submit disabled.
                Type(page, "   ");
                submitEnabled = Controls<Button>(page).First(b => b.Text == "Submit").Enabled;
                Click(page, "Cancel");
            })));
            Assert.False(submitEnabled);
        }

        [Fact]
        public void UnknownUserNameFallsBackToPassword()
        {
            IUser user = _factory.NewUser();
            // No policy page comes up for an unknown name; the password form appears directly,
            // refuses alice's password with "Invalid", and the Cancel ends the sign-in with false.
            Assert.False(SignIn(user, UserName("nobody"), Enter(nameof(PasswordPlugin), null, "Alice#2024pass"), Press(nameof(PasswordPlugin), "Cancel", "Invalid")));
        }
    }
}
