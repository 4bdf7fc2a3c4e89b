using System;
using System.IO;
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
        public bool IsInvokeRequired => false;
        public string RuntimePlatform => "Test";
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => null;
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => input;
        public string GetMD5Hash(string input) => input;
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 10;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);
        public IIsolatedStorageFile GetUserStoreForApplication() => null;
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() { }
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            new Thread(() => { do Thread.Sleep(interval); while (callback()); }) { IsBackground = true }.Start();
    }

    [Collection("IdentityServer")]
    public class ScreenTests
    {
        readonly IdentityServerFixture _server;
        readonly IFactory _factory = new Factory();

        public ScreenTests(IdentityServerFixture server)
        {
            _server = server;
            Device.PlatformServices = new MockPlatformServices();
        }

        IUser NewUser(string name, string id)
        {
            IUser user = _factory.NewUser();
            user.UserID = id;
            user.SessionAccount.SetSettingAsString("useridentity", "username", name);
            return user;
        }

        static void WaitFor(Func<bool> done)
        {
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
            Assert.False(vm.ButtonCommand.CanExecute(null));
            vm.UserName = "alice";
            Assert.True(vm.ButtonCommand.CanExecute(null));
            vm.ButtonCommand.Execute(null);
            Assert.Same(vm, completedBy);
            Assert.Equal("alice", user.SessionAccount.GetSettingAsString("useridentity", "username"));
        }
    }
}
