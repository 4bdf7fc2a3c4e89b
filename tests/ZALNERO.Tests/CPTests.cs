/*
 * Drives the logon screen's view models without their windows, against the identity server fixture
 * shared by the "IdentityServer" collection, and checks the steps, messages and results they
 * reach. It builds users and policy sets from the factory's configuration and feeds them to the
 * policy prompt, the forgot-username, forgot-password and claim flows, and the Duo, SMS, PingMe
 * and pictograph screens. View models that work on timers are advanced by pumping their DoEvents
 * until a condition holds. Forgot-password tests run init and step one, then the verify call the
 * chosen window would make, then reset and update. ForgotViewModelBase.baseurl and client are
 * static, so the Forgot constructor's values feed the later verify calls. One test changes bob's
 * password on the shared fixture.
 */
using System;
using System.Collections.Generic;
using OtpNet;
using Xunit;
using ZALNERO.Auth.Agreement;
using ZALNERO.Auth.Email;
using ZALNERO.Auth.OTP;
using ZALNERO.Auth.Password;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Tests
{
    /// <summary>
    /// The logic under the logon screen's WPF windows (ZALNERO.CP); the windows themselves need WPF.
    /// </summary>
    [Collection("IdentityServer")]
    public class CPTests
    {
        readonly IFactory _factory = new Factory();
        readonly IdentityServerFixture _ids;

        public CPTests(IdentityServerFixture ids)
        {
            _ids = ids;
        }

        /// <summary>
        /// Builds a set holding one enabled policy whose ID and display name are both id; the
        /// user's AuthPolicies holds one such set per page.
        /// </summary>
        IAuthPolicies PolicySet(string id, PolicyType kind)
        {
            IAuthPolicy policy = _factory.NewAuthPolicy();
            policy.PolicyID = id;
            policy.PolicyDisplayName = id;
            policy.PolicyKind = kind;
            policy.Enabled = true;
            policy.UIIconURL = "http://127.0.0.1/" + id + ".png";
            IAuthPolicies set = _factory.NewAuthPolicies();
            set.Append(policy);
            return set;
        }

        [Fact]
        public void PromptNextCommandOffersTheNextPolicySet()
        {
            IAuthPolicies workstation = _factory.NewAuthPolicies();
            // The format string turns a policy index into two upper-case hex digits, so index 10
            // reads section Workstation/method0A.
            PolicyHelper.PoliciesFromSettings(_factory, workstation, _factory.CurrentConfiguration(), "Workstation", "KeyCount", "Workstation/method{0:X2}");
            IUser user = _factory.NewUser();
            user.AuthPolicies = new List<IAuthPolicies> { PolicySet("password", PolicyType.Know), PolicySet("totp", PolicyType.Have) };
            var vm = new ZALNERO.Auth.CP.UserAuthPromptViewModel { User = user };
            // Only the first set is applied, and password is a Know policy, so it is the one entry
            // in KnowAuthMethods.
            vm.ApplyPolicies(workstation, user.AuthPolicies[0]);
            Assert.Equal("password", Assert.Single(vm.KnowAuthMethods).ID);

            // Next moves to the user's second set, so the Know list empties and the Have list
            // shows totp.
            vm.NextCommand.Execute(null);
            Assert.Empty(vm.KnowAuthMethods);
            Assert.Equal("totp", Assert.Single(vm.HaveAuthMethods).ID);

            // Policies the workstation does not offer are not listed, so they make no second page.
            foreach (string id in new[] { "gone1", "gone2", "gone3", "gone4" })
            {
                // Each added policy is enabled but carries only an ID, which the workstation
                // settings loaded above do not list.
                IAuthPolicy policy = _factory.NewAuthPolicy();
                policy.PolicyID = id;
                policy.Enabled = true;
                user.AuthPolicies[0].Append(policy);
            }
            vm.ApplyPolicies(workstation, user.AuthPolicies[0]);
            Assert.Equal("password", Assert.Single(vm.KnowAuthMethods).ID);
            // Re-applying the grown first set still lists password alone, and Next is off.
            Assert.False(vm.IsNextEnabled);
            // Stopped here so the view model's inactivity timer does not keep running after the
            // test.
            vm.StopInactivityTimer();
        }

        /// <summary>
        /// The window-facing hooks are no-ops, so the base class's server logic runs with no
        /// buttons or error display.
        /// </summary>
        class ForgotUsername : ZALNERO.ForgotUsername.ForgotUsernameViewModelBase
        {
            protected override void CreateCommandButtons() { }
            protected override void OnButtonStateChange() { }
            protected override void ShowErrorToUser(string error, bool AuthFailedError = false) { }
        }

        [Fact]
        public void ForgotUsernameAcceptsTheChannelsTheServerOffers()
        {
            var vm = new ForgotUsername();
            vm.ApplyPluginSettings(_factory.CurrentConfiguration(), null);
            // Init asks the server for the forgot-username process; the later checks classify
            // input locally.
            Assert.True(vm.InitForgotUsernameProcess());
            Assert.True(vm.CheckUserMessage(null));
            Assert.Equal(ZALNERO.ForgotUsername.ResponseType.Email, vm.CheckInputType("alice@example.test"));
            // A phone number makes the button visible, while a bare name does not.
            Assert.True(vm.CheckButtonVisibility("+1 555 000 1001"));
            Assert.False(vm.CheckButtonVisibility("alice"));
        }

        /// <summary>
        /// Two constructors: one talks to the server through init and step one, the other only
        /// fakes step one's type so AuthType can be checked offline.
        /// </summary>
        class Forgot : ZALNERO.Forgot.ForgotViewModelBase
        {
            // ApplyPluginSettings' init and step one, without the WPF message box it shows when no server answers.
            public Forgot(IUser user, ISettings settings)
            {
                User = user;
                _pluginSettings = settings;
                // The server client is made from a factory over the given settings and initialised
                // with them before its forgot API is taken.
                IRapidIdentityAPI api = new Factory(settings).NewServerInstance();
                api.Initialize(settings);
                _ForgotAPI = (IForgotAPI)api.GetForgotAPI();
                _InitResponse = _ForgotAPI.InitForgot(settings, false);
                // These are static fields of ForgotViewModelBase, so the verify calls in the tests
                // read them as ForgotViewModelBase.baseurl and client.
                baseurl = _InitResponse.base_url;
                client = _InitResponse.client;
                // Step one carries the id and type init returned and the username held in the
                // session under useridentity/username.
                _AuthnStepOneResponse = _ForgotAPI.ForgotAuthnStepOne(user, settings, new ForgotAuthnStepOneRequest { id = _InitResponse.id, type = _InitResponse.type, isPasswordRecovery = true, username = user.SessionAccount.GetSettingAsString("useridentity", "username") });
            }

            /// <summary>
            /// Only the step-one type is set; no server is touched.
            /// </summary>
            public Forgot(string stepOneType) { _AuthnStepOneResponse = new ZALNERO.Forgot.ForgotAuthnStepOneResponse { type = stepOneType }; }
            protected override void CreateCommandButtons() { }
            protected override void OnButtonStateChange() { }

            // 031 after the policy prompt answers OK: setStep takes the step the method stored, then the reset
            // step runs step two with the window's token, which the prompt leaves empty, and reset init.
            public bool ResetStep()
            {
                // The step type stored in the session is parsed by name; Enum.Parse throws if the
                // setting is empty or not a member.
                MFA_Authtype = (ZALNERO.Forgot.AuthenticationType)Enum.Parse(typeof(ZALNERO.Forgot.AuthenticationType), User.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype"));
                // The && means reset init runs only when step two succeeded.
                return ForgotAuthnStepTwo(null).Success && ForgotResetInit().Success;
            }

            /// <summary>
            /// The new password is first tested against policy; the update is sent only if that
            /// passes.
            /// </summary>
            public bool UpdatePassword(string password) => ForgotPasswordTest(password).Success && ForgotPasswordUpdate(password).result;
        }

        // Forgot password as 031 starts it (init and step one), then the policy prompt's choice of a reset policy.
        (Forgot, IRapidIdentityAPI) StartRecovery(string username, string userId, string resetPolicy)
        {
            IUser user = ScreenTests.NewUser(username, userId);
            var vm = new Forgot(user, _factory.CurrentConfiguration());
            // This configuration's server answers step one with the mfa_policy type, which the
            // policy prompt handles.
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.mfa_policy, vm.AuthType);
            IRapidIdentityAPI api = _factory.NewServerInstance();
            api.Initialize(vm.PluginSettings);
            // The chosen reset policy is sent as the prompt's choice; RecoveryId then reads the
            // recovery id from the session.
            api.ForgotPasswordStepOneRequest(user, vm.PluginSettings, resetPolicy);
            return (vm, api);
        }

        string RecoveryId(Forgot vm) => vm.User.SessionAccount.GetSettingAsString("useridentity", "passwordrecoveryid");

        [Fact]
        public void ForgotThroughThePolicyPromptResetsThePassword()
        {
            var (vm, api) = StartRecovery("bob", "u-1002", "rp-totp");
            // The OTP window's OK in recovery.
            var totp = new ForgotAuthnStepTwoRequestTotp { type = "TOTP", id = RecoveryId(vm), otpCode = new Totp(Base32Encoding.ToBytes("MJXWELLUN52HALLTMVSWILJQGAYDAMBS")).ComputeTotp() };
            Assert.True(((IOTPAPI)api.GetOTPAPI()).VerifyRecoveryPasswordUser(vm.User, vm.PluginSettings, totp, ForgotViewModelBase.baseurl, ForgotViewModelBase.client));

            Assert.True(vm.ResetStep());
            Assert.True(vm.UpdatePassword("Cedar!Reset2026"));
            // The fixture is told bob's new password so later tests in the collection that sign
            // him in use it.
            _ids.BobPassword = "Cedar!Reset2026";
            Assert.True(((IPasswordAPI)api.GetPasswordAPI()).VerifyUser(vm.User, "Cedar!Reset2026", vm.PluginSettings));
        }

        [Fact]
        public void ForgotPolicyEndingWithTheAgreementShowsItThenReachesTheNewPassword()
        {
            var (vm, api) = StartRecovery("alice", "u-1001", "rp-email");
            // The e-mail window's OK in recovery: the server answers with the agreement step.
            var email = new ForgotAuthnStepTwoRequestEmail { type = "Email", id = RecoveryId(vm), emailAuthCode = _ids.LastCode("email", "alice") };
            Assert.True(((IEmailAPI)api.GetEmailAPI()).VerifyRecoveryPasswordUser(vm.User, vm.PluginSettings, email, ForgotViewModelBase.baseurl, ForgotViewModelBase.client));

            // 008 shows the agreement in recovery only for this step type; its OK sends the acceptance.
            ISettings session = vm.User.SessionAccount;
            // The server's answer left its step type in the session under
            // forgotpolicyagreementtype, which must parse as AgreementValidation.
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.AgreementValidation, (ZALNERO.Forgot.AuthenticationType)Enum.Parse(typeof(ZALNERO.Forgot.AuthenticationType), session.GetSettingAsString("useridentity", "forgotpolicyagreementtype")));
            // The final true accepts the agreement whose id the session holds, using the static
            // base URL and client set at init.
            Assert.True(((IAgreementAPI)api.GetAgreementAPI()).VerifyUserAgreementPasswordRecovery(vm.User, vm.PluginSettings, ForgotViewModelBase.baseurl, ForgotViewModelBase.client, session.GetSettingAsString("useridentity", "useragreementid"), true));

            Assert.True(vm.ResetStep());
        }

        // The forgot window (031) switches on AuthType: the server's step one, then, for an expired password, the reset step 049 stores.
        [Fact]
        public void ForgotStepOneThenTheExpiredPasswordResetStep()
        {
            // With no MFA_Authtype set, AuthType follows step one's type: "mfa_policy" gives
            // mfa_policy.
            var vm = new Forgot("mfa_policy");
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.mfa_policy, vm.AuthType);
            // Once MFA_Authtype is set it decides AuthType: RI_PASSWORDPOLICY becomes
            // resetpassword, while recoveryTokenAuthn passes through unchanged.
            vm.MFA_Authtype = ZALNERO.Forgot.AuthenticationType.RI_PASSWORDPOLICY;
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.resetpassword, vm.AuthType);
            vm.MFA_Authtype = ZALNERO.Forgot.AuthenticationType.recoveryTokenAuthn;
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.recoveryTokenAuthn, vm.AuthType);
        }

        [Fact]
        public void DuoPasscodeIsCheckedByTheServer()
        {
            IUser user = _factory.NewUser();
            user.UserID = "u-1001";
            ISettings settings = _factory.CurrentConfiguration();
            // VerifyPasscode returns a task whose Result blocks until the server answers; the
            // fixture accepts 246810 and refuses 000000.
            Assert.True(ZALNERO.Auth.Duo.CP.SendAgainCommand.VerifyPasscode(user, settings, null, "246810").Result);
            Assert.False(ZALNERO.Auth.Duo.CP.SendAgainCommand.VerifyPasscode(user, settings, null, "000000").Result);
        }

        [Fact]
        public void ClaimAccountChecksWhoTheUserIsBeforeTheNewPassword()
        {
            var vm = new ZALNERO.Claim.CP.ClaimViewModel();
            // Start loads the claim fields from the configuration; field 0 takes the username and
            // field 1 the e-mail address.
            Assert.True(vm.Start(_factory.CurrentConfiguration()));
            vm.Fields[0].Value = "bob";
            vm.Fields[1].Value = "someone@example.test";
            // An e-mail that does not match bob keeps the flow on WhoAreYou, with a message for
            // the user.
            vm.Next();
            Assert.Equal(ZALNERO.Claim.CP.ClaimViewModel.WhoAreYou, vm.Step);
            Assert.NotEmpty(vm.UserMessage);

            vm.Fields[1].Value = "bob@example.test";
            vm.Next();
            // A matching address advances to NewPassword, where field 0 becomes a secret input.
            Assert.Equal(ZALNERO.Claim.CP.ClaimViewModel.NewPassword, vm.Step);
            Assert.True(vm.Fields[0].IsSecret);
        }

        // The CP view models' timers tick on this thread's dispatcher, which their DoEvents runs.
        static void PumpUntil(System.Action doEvents, System.Func<bool> done) => ScreenTests.WaitFor(() => { doEvents(); return done(); });

        // Send again with a server client that cannot be made (the configuration names no SMS server class)
        // ends its wait instead of leaving the window pumping. (OK's wait is the same; its MessageBox needs WPF.)
        [Fact]
        public void SmsSendAgainEndsItsWaitWhenTheServerClientCannotBeMade()
        {
            ISettings settings = new Factory(_factory.CurrentConfiguration()).CurrentConfiguration();
            // An empty class name leaves the SMS view model no server client to make.
            settings.SetSettingAsString("SMS", "ServerClassName", "");
            var sms = new ZALNERO.Auth.SMS.CP.SMSViewModel();
            sms.Dispose(); // its idle timer asks Windows for the last input
            sms.OKCommand.CanExecuteChanged += delegate { }; // as the window's OK button listens
            sms.User = ScreenTests.NewUser("alice", "u-1001");
            sms.ApplyPluginSettings(settings, new NoCallback());
            sms.SendAgainCommand.Execute(null);
            // Passes only once pumping brings UserMessage to INVALID_SMS, the message shown when
            // sending fails.
            PumpUntil(sms.DoEvents, () => sms.UserMessage == ZALNERO.Auth.SMS.SMSViewModelBase.INVALID_SMS);
        }

        [Fact]
        public void PingMeWindowCompletesWhenAliceApprovesAndShowsBobsRefusal()
        {
            // Each user gets a fresh view model; the fixture's server approves alice's push and
            // refuses bob's.
            foreach (var (name, id, result) in new[] { ("alice", "u-1001", AuthenticationResult.Succeeded), ("bob", "u-1002", AuthenticationResult.Failed) })
            {
                var vm = new ZALNERO.Auth.PingMe.CP.PingMeViewModel { User = ScreenTests.NewUser(name, id) };
                bool completed = false;
                vm.EntryComplete += (s, e) => completed = true;
                vm.ApplyPluginSettings(_factory.CurrentConfiguration(), new NoCallback());
                // Pumping stops at either outcome, completion or the refusal message, so bob's
                // case ends too.
                PumpUntil(vm.DoEvents, () => completed || vm.UserMessage == ZALNERO.Auth.PingMe.PingMeViewModelBase.INVALID_PINGME);
                // AuthenticationResult is an int, so the enum is cast before comparing.
                Assert.Equal((int)result, vm.AuthenticationResult);
                Assert.Equal(result == AuthenticationResult.Succeeded, completed);
            }
        }

        [Fact]
        public void PictographWindowRefusesWrongPicturesAndAcceptsTheEnrolledOnes()
        {
            IUser alice = ScreenTests.NewUser("alice", "u-1001");
            // The session's ripolicy picks the pictograph policy the view model loads.
            alice.SessionAccount.SetSettingAsString("useridentity", "ripolicy", "pol-pictograph");
            var vm = new ZALNERO.Auth.Pictograph.CP.PictographViewModel { User = alice };
            bool completed = false;
            vm.EntryComplete += (s, e) => completed = true;
            vm.ApplyPluginSettings(_factory.CurrentConfiguration(), new NoCallback());
            // The three pictures the fixture has enrolled for alice.
            var mine = new List<string> { "img03", "img07", "img12" };
            // A tile of each set, as the window's buttons pass their picture's ID.
            System.Action<System.Func<string, bool>> choose = which =>
            {
                // The outer loop makes three passes with one selection per pass; the index is not
                // used, so each pass reads whatever Row...ID tile properties the view model shows
                // at that moment and picks the first matching one.
                for (int set = 0; set < 3; set++)
                    foreach (var tile in typeof(ZALNERO.Auth.Pictograph.PictographViewModelBase).GetProperties())
                        if (tile.Name.StartsWith("Row") && tile.Name.EndsWith("ID") && which((string)tile.GetValue(vm)))
                        {
                            vm.ImageSelected.Execute(tile.GetValue(vm));
                            break;
                        }
            };
            // Any tile that holds a picture not in alice's list is wrong.
            choose(id => id != null && !mine.Contains(id));
            PumpUntil(vm.DoEvents, () => vm.UserMessage == ZALNERO.Auth.Pictograph.PictographViewModelBase.INVALID_PICTOGRAPH);
            Assert.Equal((int)AuthenticationResult.Failed, vm.AuthenticationResult);
            Assert.False(completed);
            // The method group skips null tiles, since null is not in the list.
            choose(mine.Contains);
            PumpUntil(vm.DoEvents, () => completed);
            Assert.Equal((int)AuthenticationResult.Succeeded, vm.AuthenticationResult);
        }
    }
}
