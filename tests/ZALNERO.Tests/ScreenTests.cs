/*
 * Drives the Xamarin.Forms authentication pages and their view models without a UI thread, against
 * the shared identity server. Each test's constructor installs MockPlatformServices so pages can
 * be built: it runs main-thread work inline and runs timers on background threads, and TempStore
 * keeps Forms' stored files in a temp folder. A test builds a user with NewUser, attaches it and
 * the current configuration to a page, runs the view model's commands and uses WaitFor to wait for
 * a message or the completion event. Codes sent by SMS or email are read back from the fixture's
 * outbox, and ScriptedPlugin's static Result decides how the prompt's plugin answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Tests
{
    /// <summary>
    /// Test stand-in for Xamarin.Forms' platform: timers run on their own thread, the rest answers plainly.
    /// </summary>
    class MockPlatformServices : IPlatformServices
    {
        /// <summary>
        /// Every thread counts as the main thread, so Forms does not marshal calls.
        /// </summary>
        public bool IsInvokeRequired => false;
        public string RuntimePlatform => "Test";
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
        /// <summary>
        /// Runs the action at once on the caller's thread.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => null;
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => input;
        public string GetMD5Hash(string input) => input;
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 10;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);
        /// <summary>
        /// Each call returns a new TempStore, but every instance uses the same static folder.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => new TempStore();
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() { }
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        /// <summary>
        /// Sleeps for the interval before each callback and stops once the callback returns false.
        /// For example, with a 2 s interval the first callback runs 2 s after the start. Background
        /// threads do not keep the process alive when the tests end.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            new Thread(() => { do Thread.Sleep(interval); while (callback()); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Xamarin.Forms' image cache, kept in a temp folder.
    /// </summary>
    class TempStore : IIsolatedStorageFile
    {
        /// <summary>
        /// One folder under the system temp path for every instance. Paths from Forms are joined
        /// onto it by Full.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "xf-store");
        static string Full(string path) => Path.Combine(Root, path);
        /// <summary>
        /// Directory.CreateDirectory also succeeds when the folder already exists, so repeated
        /// calls do not fail.
        /// </summary>
        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        /// <summary>
        /// The local last-write time becomes a DateTimeOffset with the machine's current offset.
        /// </summary>
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult<DateTimeOffset>(File.GetLastWriteTime(Full(path)));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
    }

    /// <summary>
    /// A method plugin for the prompt that answers what the test sets.
    /// </summary>
    public class ScriptedPlugin : IAuthPlugin
    {
        /// <summary>
        /// Static, so one value set by the test is returned by every instance of the plugin. Tests
        /// set it before each authentication.
        /// </summary>
        public static int Result;
        public int Initialize(ISettings settings, ICallback callback) => 0;
        public int AuthenticateUser(IUser user) => Result;
        public int EnrollUser(IUser user) => 0;
        public void UnInitialize() { }
    }

    /// <summary>
    /// An ICallback that ignores every state call. It is passed where applying plugin settings
    /// needs a callback.
    /// </summary>
    class NoCallback : ICallback
    {
        public void GetCurrentState(ISettings state) { }
        public void NotifyStateChange(ISettings state) { }
    }

    [Collection("IdentityServer")]
    public class ScreenTests
    {
        /// <summary>
        /// Kept so tests can read codes and push records from the fixture's outbox.
        /// </summary>
        readonly IdentityServerFixture _server;
        /// <summary>
        /// Unlike the launcher tests, no configuration file name is passed. Settings calls
        /// CurrentConfiguration on each access.
        /// </summary>
        readonly IFactory _factory = new Factory();
        ISettings Settings => _factory.CurrentConfiguration();

        public ScreenTests(IdentityServerFixture server)
        {
            _server = server;
            // Must be set before any page is built. It is set again in every test, because xUnit
            // creates a new instance for each one.
            Device.PlatformServices = new MockPlatformServices();
        }

        /// <summary>
        /// Sets only the ID and the username setting in the useridentity section of the session
        /// account. id may be null, as in the user name page test.
        /// </summary>
        internal static IUser NewUser(string name, string id)
        {
            IUser user = new Factory().NewUser();
            user.UserID = id;
            user.SessionAccount.SetSettingAsString("useridentity", "username", name);
            return user;
        }

        internal static void WaitFor(Func<bool> done)
        {
            // Checks up to 200 times, 50 ms apart, for about 10 s. The final Assert checks once
            // more, so a timeout fails as an assertion.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void UserNamePageCompletesWithTheTypedName()
        {
            var page = new ZALNERO.Auth.UserNamePage();
            IUser user = NewUser("", null);
            page.User = user;
            var vm = (ZALNERO.Auth.UserViewModel)page.BindingContext;
            object completedBy = null;
            page.EntryComplete += (s, e) => completedBy = s;
            // The command stays disabled while the name is empty.
            Assert.False(vm.ButtonCommand.CanExecute(null));
            vm.UserName = "alice";
            Assert.True(vm.ButtonCommand.CanExecute(null));
            vm.ButtonCommand.Execute(null);
            // The event's sender is the view model, not the page.
            Assert.Same(vm, completedBy);
            // Running the command writes the typed name back into the user's session account.
            Assert.Equal("alice", user.SessionAccount.GetSettingAsString("useridentity", "username"));
        }
    
        IAuthPolicies PolicySet(string id, PolicyType kind)
        {
            // Builds a set with one enabled policy whose class name points the plugin at
            // ScriptedPlugin in this test assembly. The icon URL is the ID plus ".png".
            IAuthPolicy policy = _factory.NewAuthPolicy();
            policy.PolicyID = id;
            policy.PolicyDisplayName = id;
            policy.PolicyKind = kind;
            policy.Enabled = true;
            policy.UIIconURL = id + ".png";
            policy.PolicyClassName = "ZALNERO.Tests.dll;ZALNERO.Tests.ScriptedPlugin";
            IAuthPolicies set = _factory.NewAuthPolicies();
            set.Append(policy);
            return set;
        }

        [Fact]
        public void PromptOffersPoliciesMovesOnAfterFailureAndCompletesOnSuccess()
        {
            IAuthPolicies workstation = _factory.NewAuthPolicies();
            // Reads the workstation policies from the Workstation section: KeyCount, then keys
            // formatted with two uppercase hex digits. For example, index 10 gives
            // Workstation/method0A.
            PolicyHelper.PoliciesFromSettings(_factory, workstation, Settings, "Workstation", "KeyCount", "Workstation/method{0:X2}");
            IUser carol = NewUser("carol", "u-1003");
            // With one method required, the single success later in the test completes the prompt.
            carol.AuthMethodCount = 1;
            // Two sets in order: password, a Know method, and then totp, a Have method.
            carol.AuthPolicies = new List<IAuthPolicies> { PolicySet("password", PolicyType.Know), PolicySet("totp", PolicyType.Have) };
            var page = new ZALNERO.Auth.UserAuthPrompt();
            var vm = (ZALNERO.Auth.UserAuthPromptViewModel)page.BindingContext;
            bool completed = false;
            page.EntryComplete += (s, e) => completed = true;
            page.User = carol;
            page.ApplyPluginSettings(Settings, null);
            // Only the first set is applied, so password is the only method offered at first.
            page.ApplyPolicies(workstation, carol.AuthPolicies[0]);
            Assert.Equal("password", vm.KnowAuthMethods.Single().ID);

            ScriptedPlugin.Result = (int)AuthenticationResult.Failed;
            // A failure moves the prompt on to the next set, totp, and marks carol disabled, as
            // the asserts below show.
            vm.AuthenticateMethodSelected.Execute(vm.AllAuthMethods[0]);
            Assert.Equal("totp", vm.HaveAuthMethods.Single().ID);
            Assert.True(carol.IsDisabled);
            Assert.False(completed);

            ScriptedPlugin.Result = (int)AuthenticationResult.Succeeded;
            vm.AuthenticateMethodSelected.Execute(vm.AllAuthMethods[0]);
            Assert.True(carol.AuthenticatedWith.PolicyExists("totp"));
            // Completion is polled for rather than asserted right after Execute.
            WaitFor(() => completed);
        }

        /// <summary>
        /// Empty entry cannot be sent; a wrong one is refused with the message; the right one completes.
        /// </summary>
        void VerifiesEntry(Page page, Func<System.Windows.Input.ICommand> ok, Action<string> type, Func<string> message, string invalid, string wrong, Func<string> right)
        {
            // Cast to the shared interface, so one helper can read the result for every page type.
            var vm = (IVMAuthenticationResult)page.BindingContext;
            bool completed = false;
            ((IVMUserEvent)page).EntryComplete += (s, e) => completed = true;
            // With an empty entry, OK is disabled.
            Assert.False(ok().CanExecute(null));
            type(wrong);
            ok().Execute(null);
            // Polls until the view model shows exactly the invalid-entry message.
            WaitFor(() => message() == invalid);
            Assert.False(completed);
            // After the refusal, OK is disabled again until the next entry is typed.
            Assert.False(ok().CanExecute(null));
            // right is a function, so the correct entry is produced only now, for example the
            // current TOTP or the last code the server wrote after the send.
            type(right());
            ok().Execute(null);
            WaitFor(() => completed);
            Assert.Equal((int)AuthenticationResult.Succeeded, vm.AuthenticationResult);
        }

        /// <summary>
        /// The constraints let one helper build any page that takes a user and plugin settings. The
        /// user is set before the settings are applied.
        /// </summary>
        T Page<T>(IUser user) where T : Page, IVMUser, IVMSetUserAuthPolicies, new()
        {
            var page = new T();
            page.User = user;
            page.ApplyPluginSettings(Settings, new NoCallback());
            return page;
        }

        [Fact]
        public void OtpPageVerifiesTheCode()
        {
            var page = Page<ZALNERO.Auth.OTP.MainWindow>(NewUser("alice", "u-1001"));
            var vm = (ZALNERO.Auth.OTP.OTPViewModel)page.BindingContext;
            // The correct code is computed from the shared base32 secret at call time, so it
            // matches OtpNet's default 30-second step for the current time.
            VerifiesEntry(page, () => vm.OKCommand, c => vm.OTP = c, () => vm.UserMessage, ZALNERO.Auth.OTP.OTPViewModelBase.INVALID_OTP, "000000",
                () => new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes("MFWGSY3FFV2G65DQFVZWKZLEFUYDAMBR")).ComputeTotp());
        }

        [Fact]
        public void PasswordPageVerifiesThePassword()
        {
            var page = Page<ZALNERO.Auth.Password.MainWindow>(NewUser("alice", "u-1001"));
            var vm = (ZALNERO.Auth.Password.PasswordViewModel)page.BindingContext;
            // The wrong password is refused, and alice's password completes the page.
            VerifiesEntry(page, () => vm.OKCommand, c => vm.Password = c, () => vm.UserMessage, ZALNERO.Auth.Password.PasswordViewModelBase.INVALID_PASSWORD, "Wrong#2024pass", () => "Alice#2024pass");
        }

        [Fact]
        public void SmsPageSendsAndVerifiesTheCode()
        {
            IUser alice = NewUser("alice", "u-1001");
            alice.MobileNumber = "+15550001001";
            var page = Page<ZALNERO.Auth.SMS.MainWindow>(alice);
            var vm = (ZALNERO.Auth.SMS.SMSViewModel)page.BindingContext;
            // Sends through the server first. The message ends with the number's last digits, here
            // 1001.
            Assert.True(vm.SendSMS(Settings, null));
            Assert.EndsWith("1001", vm.UserMessage);
            // The code is read from the last outbox line for channel sms and user alice.
            VerifiesEntry(page, () => vm.OKCommand, c => vm.SMS = c, () => vm.UserMessage, ZALNERO.Auth.SMS.SMSViewModelBase.INVALID_SMS, "000000", () => _server.LastCode("sms", "alice"));
        }

        [Fact]
        public void EmailPageSendsAndVerifiesTheCode()
        {
            IUser alice = NewUser("alice", "u-1001");
            var page = Page<ZALNERO.Auth.Email.MainWindow>(alice);
            var vm = (ZALNERO.Auth.Email.EmailViewModel)page.BindingContext;
            // With no alternate email set, SendEmail returns false.
            Assert.False(vm.SendEmail(Settings, null));
            alice.AlternateEmail = "alice.home@example.test";
            Assert.True(vm.SendEmail(Settings, null));
            VerifiesEntry(page, () => vm.OKCommand, c => vm.EmailCode = c, () => vm.UserMessage, ZALNERO.Auth.Email.EmailViewModelBase.INVALID_EMAIL, "000000", () => _server.LastCode("email", "alice"));
        }

        [Fact]
        public void PingMeCompletesWhenTheUserApprovesAndFailsWhenDenied()
        {
            // The push starts without any command once the page is set up, and the server approves
            // alice's push.
            var page = Page<ZALNERO.Auth.PingMe.MainWindow>(NewUser("alice", "u-1001"));
            bool completed = false;
            page.EntryComplete += (s, e) => completed = true;
            WaitFor(() => completed);
            Assert.Equal((int)AuthenticationResult.Succeeded, page.AuthenticationResult);

            // The page's own error display is a WPF message box (not on Mono): the refusal is read from the base.
            var denied = new PingMe();
            completed = false;
            denied.EntryComplete += (s, e) => completed = true;
            denied.ApplyPluginSettings(Settings, new NoCallback());
            denied.User = NewUser("bob", "u-1002");
            // One tick polls once. For bob it returns false and reports the refusal through
            // ShowErrorToUser, which the subclass captures in Error.
            Assert.False(denied.Tick());
            Assert.Equal((int)AuthenticationResult.Failed, denied.AuthenticationResult);
            Assert.Equal(ZALNERO.Auth.PingMe.PingMeViewModelBase.INVALID_PINGME, denied.Error);
            Assert.False(completed);

            // Cancelled while the push waits: alice's later approval changes nothing.
            int Pushes() => File.ReadAllLines(_server.OutboxPath).Count(l => l.Split('\t')[1] == "pingme" && l.Split('\t')[2] == "alice");
            // Counts alice's pingme lines before the new page is built, so the wait below sees
            // only that page's push.
            int sent = Pushes();
            page = Page<ZALNERO.Auth.PingMe.MainWindow>(NewUser("alice", "u-1001"));
            int completions = 0;
            page.EntryComplete += (s, e) => completions++;
            WaitFor(() => Pushes() > sent);
            ((ZALNERO.Auth.PingMe.PingMeViewModelBase)page.BindingContext).CancelCommand.Execute(null);
            Thread.Sleep(4000); // the phone answers at the next poll, 2 s on
            // Exactly one completion, the cancellation. The approval that arrives later raises no
            // second one.
            Assert.Equal((int)AuthenticationResult.Cancelled, page.AuthenticationResult);
            Assert.Equal(1, completions);
        }

        /// <summary>
        /// Subclass of the view model base that stubs out the button hooks, captures errors in a
        /// field and exposes the timer tick.
        /// </summary>
        class PingMe : ZALNERO.Auth.PingMe.PingMeViewModelBase
        {
            public string Error;
            /// <summary>
            /// Exposes the protected tick, so the test can drive one poll directly.
            /// </summary>
            public bool Tick() => OnTimerTick();
            protected override void CreateCommandButtons() { }
            protected override void OnButtonStateChange() { }
            protected override void ShowErrorToUser(string error, bool AuthFailedError = false) => Error = error;
        }

        [Fact]
        public void DuoPushCompletesWithTheServersAnswer()
        {
            // One round per user: the server approves alice's device and denies bob's, and each
            // round ends in one completion.
            foreach (var (name, id, device, result) in new[] { ("alice", "u-1001", "DPALICE01", AuthenticationResult.Succeeded), ("bob", "u-1002", "DPBOB01", AuthenticationResult.Failed) })
            {
                var page = new ZALNERO.Auth.Duo.MainWindow();
                var vm = (ZALNERO.Auth.Duo.DuoViewModel)page.BindingContext;
                bool completed = false;
                page.EntryComplete += (s, e) => completed = true;
                // Unlike the Page helper, settings are applied on the view model, and before the
                // user is set.
                vm.ApplyPluginSettings(Settings, new NoCallback());
                vm.User = NewUser(name, id);
                // The device ID decides which push the server answers.
                vm.SelectedDevice = device;
                vm.DuoPushButtonCommand.Execute(null);
                WaitFor(() => completed);
                Assert.Equal((int)result, vm.AuthenticationResult);
            }

            // Cancelled while alice's push waits: the push stops, and her phone's later approval changes nothing.
            int Pushes() => File.ReadAllLines(_server.OutboxPath).Count(l => l.Split('\t')[1] == "duo-push" && l.Split('\t')[2] == "alice");
            // Counts alice's duo-push lines first, so the wait below sees only the new push.
            int sent = Pushes();
            var chooser = (ZALNERO.Auth.Duo.DuoViewModel)new ZALNERO.Auth.Duo.MainWindow().BindingContext;
            int completions = 0;
            chooser.EntryComplete += (s, e) => completions++;
            chooser.ApplyPluginSettings(Settings, new NoCallback());
            chooser.User = NewUser("alice", "u-1001");
            chooser.SelectedDevice = "DPALICE01";
            chooser.DuoPushButtonCommand.Execute(null);
            // Cancels only once the push is in the outbox, so the cancellation happens while the
            // push is waiting.
            WaitFor(() => Pushes() > sent);
            chooser.CancelCommand.Execute(null);
            Thread.Sleep(2000); // the phone answers at the next poll, 0.5 s on
            // One completion, the cancellation. The approval that arrives later changes neither
            // the result nor the count.
            Assert.Equal((int)AuthenticationResult.Cancelled, chooser.AuthenticationResult);
            Assert.Equal(1, completions);
        }

        [Fact]
        public void PictographPageVerifiesTheChosenPictures()
        {
            IUser alice = NewUser("alice", "u-1001");
            // NewUser sets only the name, so the pictograph policy is added to the session account
            // here.
            alice.SessionAccount.SetSettingAsString("useridentity", "ripolicy", "pol-pictograph");
            var page = Page<ZALNERO.Auth.Pictograph.MainWindow>(alice);
            var vm = (ZALNERO.Auth.Pictograph.PictographViewModel)page.BindingContext;
            bool completed = false;
            page.EntryComplete += (s, e) => completed = true;
            // Every public property of the base whose name starts with Row and ends with ID, found
            // by reflection. These are the grid's tile IDs.
            var tiles = typeof(ZALNERO.Auth.Pictograph.PictographViewModelBase).GetProperties().Where(p => p.Name.StartsWith("Row") && p.Name.EndsWith("ID"));
            var mine = new[] { "img03", "img07", "img12" };
            // Each of three rounds selects the first tile ID that passes the filter. The tile
            // values are read again every round, so a changed grid is used.
            Action<Func<string, bool>> choose = which =>
            {
                for (int round = 0; round < 3; round++)
                    vm.ImageSelected.Execute(tiles.Select(p => p.GetValue(vm) as string).First(which));
            };
            bool reloaded = false;
            // Becomes true when PictoGrid changes while the result is Failed, and |= keeps it true
            // after that.
            vm.PropertyChanged += (s, e) => reloaded |= e.PropertyName == nameof(vm.PictoGrid) && vm.AuthenticationResult == (int)AuthenticationResult.Failed;
            // First, three non-null tiles that are not among alice's pictures.
            choose(id => id != null && !mine.Contains(id));
            WaitFor(() => reloaded);
            Assert.False(completed);
            // Then, in each round, whichever of her pictures shows first on the grid.
            choose(mine.Contains);
            WaitFor(() => completed);
            Assert.Equal((int)AuthenticationResult.Succeeded, vm.AuthenticationResult);
        }
    }
}
