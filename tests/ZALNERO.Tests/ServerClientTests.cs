/*
 * Calls each authentication method's REST client, reached the way the program reaches it through
 * the factory and current configuration, against the identity server the collection fixture keeps
 * running. Most tests first call LookUp, which names a new user and fetches its id, roles,
 * policies and first claim. The method APIs then take that user and add claims to its session
 * account. SMS and email codes are read from the fixture's outbox file, so each test sends before
 * it reads. Tests that change bob's password store the new one in the shared fixture, which
 * outlives every test in the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OtpNet;
using Xunit;
using ZALNERO.Auth.Agreement;
using ZALNERO.Auth.Configuration;
using ZALNERO.Auth.Duo;
using ZALNERO.Auth.Email;
using ZALNERO.Auth.Fido;
using ZALNERO.Auth.OTP;
using ZALNERO.Auth.Password;
using ZALNERO.Auth.Pictograph;
using ZALNERO.Auth.PingMe;
using ZALNERO.Auth.Portal;
using ZALNERO.Auth.QRCode;
using ZALNERO.Auth.SMS;
using ZALNERO.Claim;
using ZALNERO.Forgot;
using ZALNERO.ForgotUsername;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.RapidIdentityAPI.Database;

namespace ZALNERO.Tests
{
    /// <summary>
    /// Each method's REST client as the program reaches it, against the identity server stand-in.
    /// Users: alice (u-1001) signs in; bob's password and questions are changed by recovery and claim.
    /// </summary>
    [Collection("IdentityServer")]
    public class ServerClientTests
    {
        /// <summary>
        /// Shared by every test in the collection: one server process and one outbox.
        /// </summary>
        readonly IdentityServerFixture _ids;
        readonly IFactory _factory = new Factory();
        readonly ISettings _settings;
        readonly IRapidIdentityAPI _server;

        public ServerClientTests(IdentityServerFixture ids)
        {
            _ids = ids;
            _settings = _factory.CurrentConfiguration();
            _server = _factory.NewServerInstance();
            // Initialize must run before any Get…API call on this instance.
            _server.Initialize(_settings);
        }

        /// <summary>
        /// Sets only the user name, builds the workstation policies from settings, and lets the
        /// server fill in the user's id, display name, roles, policies and claim.
        /// </summary>
        IUser LookUp(string username)
        {
            IUser user = _factory.NewUser();
            user.SessionAccount.SetSettingAsString("useridentity", "username", username);
            IAuthPolicies workstation = _factory.NewAuthPolicies();
            PolicyHelper.PoliciesFromSettings(_factory, workstation, _settings, "Workstation", "KeyCount", "Workstation/method{0:X2}");
            _server.GetUserPolicies(user, workstation);
            return user;
        }

        /// <summary>
        /// Counts the claims kept in the session account. A lookup leaves 1, and each successful
        /// verification adds one, so a passed password check gives 2.
        /// </summary>
        static int Claims(IUser user) => user.SessionAccount.GetSettingAsInt32("Authenication Claims", "Count");

        /// <summary>
        /// Current code for a Base32 seed with OtpNet's defaults: six digits, 30-second step,
        /// SHA-1.
        /// </summary>
        static string Totp(string seed) => new Totp(Base32Encoding.ToBytes(seed)).ComputeTotp();

        [Fact]
        public void UserLookupBringsPoliciesRolesAndClaim()
        {
            IUser alice = LookUp("alice");
            Assert.Equal("u-1001", alice.UserID);
            Assert.Equal("Alice Example", alice.UserDisplayName);
            Assert.Contains("net.evvebex.admin", alice.RoleIds);
            Assert.Equal(1, Claims(alice));
            // The user has at least eight policies, one of which names exactly two methods.
            Assert.True(alice.AuthPolicies.Count >= 8);
            Assert.Contains(alice.AuthPolicies, p => p.Name == "Password and authenticator code" && p.Count == 2);
            // After bob's lookup, the local database holds exactly these three policy names for
            // his id, compared in alphabetical order.
            Assert.Equal(new[] { "Default Offline Password Policy", "Offline authenticator code", "Offline security key" },
                Database.GetPoliciesForAsync(LookUp("bob").UserID).Result.Select(p => p.PolicyName).OrderBy(n => n));
        }

        [Fact]
        public void UnknownUserNameRefused()
        {
            // Any exception type is accepted; only its message is checked.
            Exception e = Assert.ThrowsAny<Exception>(() => LookUp("nobody"));
            Assert.Contains("Unrecognized username", e.Message);
        }

        [Fact]
        public void PasswordChecked()
        {
            IUser alice = LookUp("alice");
            var api = (IPasswordAPI)_server.GetPasswordAPI();
            // A failed check adds no claim; the success below takes the count from 1 to 2.
            Assert.False(api.VerifyUser(alice, "wrong", _settings));
            Assert.True(api.VerifyUser(alice, "Alice#2024pass", _settings));
            Assert.Equal(2, Claims(alice));
        }

        [Fact]
        public void ClaimsExchangedForPasswordAndToken()
        {
            IUser alice = LookUp("alice");
            Assert.True(((IPasswordAPI)_server.GetPasswordAPI()).VerifyUser(alice, "Alice#2024pass", _settings));
            // The claim exchange puts the password into the session account in protected form.
            // UnProtect recovers its bytes, which are read back with Encoding.Default.
            _server.ExchangeClaimForPassword(alice);
            _factory.NewDefaultCrypto().UnProtect(alice.SessionAccount.GetSettingAsBytes("useridentity", "password"), out byte[] password);
            Assert.Equal("Alice#2024pass", Encoding.Default.GetString(password));
            _server.ExchangeClaimForToken(alice);
            Assert.NotEmpty(alice.SessionAccount.GetSettingAsString("useridentity", "token"));
        }

        [Fact]
        public void AdminTileNeedsAdminRoleAndPassword()
        {
            // Gives each run a new folder name for ACCOUNTS_STANDIN_DIR, set on this process.
            Environment.SetEnvironmentVariable("ACCOUNTS_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid()));
            var api = (IAdminConfigurationAPI)_server.GetConfigAPI();
            // These users skip LookUp and carry only a user name. alice, who holds the admin role,
            // passes with her password, while bob is refused with the fixture's initial password
            // for him.
            IUser alice = _factory.NewUser(), bob = _factory.NewUser();
            alice.SessionAccount.SetSettingAsString("useridentity", "username", "alice");
            bob.SessionAccount.SetSettingAsString("useridentity", "username", "bob");
            Assert.False(api.VerifyAdmin(alice, _settings, "wrong"));
            Assert.True(api.VerifyAdmin(alice, _settings, "Alice#2024pass"));
            Assert.False(api.VerifyAdmin(bob, _settings, "Bob!2024pass"));
        }

        [Fact]
        public void TotpFromSeed()
        {
            IUser alice = LookUp("alice");
            Assert.True(((IOTPAPI)_server.GetOTPAPI()).VerifyUser(alice, Totp("MFWGSY3FFV2G65DQFVZWKZLEFUYDAMBR"), _settings));
        }

        [Fact]
        public void SmsCodeFromOutboxAndWrongCodeRefused()
        {
            IUser alice = LookUp("alice");
            var api = (ISMSAPI)_server.GetSMSAPI();
            Assert.True(api.SendSMS(alice, _settings));
            // "000000x" is refused. The newest SMS line for alice in the outbox is then accepted,
            // raising the claims to 2.
            Assert.False(api.VerifyUser(alice, "000000x", _settings));
            Assert.True(api.VerifyUser(alice, _ids.LastCode("sms", "alice"), _settings));
            Assert.Equal(2, Claims(alice));
        }

        [Fact]
        public void UnreachableServerGivesNoCode()
        {
            IUser alice = LookUp("alice");
            ISettings down = _factory.NewConfiguration();
            // A separate configuration points RestURL at port 1. SendSMS returns false there
            // instead of throwing.
            down.SetSettingAsString("Communications", "RestURL", "http://127.0.0.1:1");
            Assert.False(((ISMSAPI)_server.GetSMSAPI()).SendSMS(alice, down));
        }

        [Fact]
        public void EmailCodeFromOutbox()
        {
            IUser alice = LookUp("alice");
            var api = (IEmailAPI)_server.GetEmailAPI();
            Assert.True(api.SendEmail(alice, _settings));
            Assert.True(api.VerifyUser(alice, _ids.LastCode("email", "alice"), _settings));
        }

        [Fact]
        public void DuoPushAllowedOrDenied()
        {
            var api = (IDuoAPI)_server.GetDuoAPI();
            IUser alice = LookUp("alice"), bob = LookUp("bob");
            // The init reply has result "auth" and a device list. The first device's id and its
            // push capability are used for alice's push, which succeeds.
            DuoInitResponse devices = api.DuoInitialization(alice.UserID, _settings);
            Assert.Equal("auth", devices.Result);
            Assert.Contains("push", devices.Devices[0].Capabilities);
            Assert.True(api.DuoAuth(new DuoAuthRequest { target = alice.UserID, factor = "push", device = devices.Devices[0].Device }, alice, _settings));
            Assert.Equal(2, Claims(alice));
            // bob's push to the given device id is denied, and DuoAuth returns false.
            Assert.False(api.DuoAuth(new DuoAuthRequest { target = bob.UserID, factor = "push", device = "DPBOB01" }, bob, _settings));
        }

        [Fact]
        public void PingMeApprovedOrDenied()
        {
            // The same call is approved for alice and denied for bob.
            Assert.True(((IPingMeAPI)_server.GetPingMeAPI()).VerifyUser(LookUp("alice"), _settings));
            Assert.False(((IPingMeAPI)_server.GetPingMeAPI()).VerifyUser(LookUp("bob"), _settings));
        }

        [Fact]
        public void PictographPicks()
        {
            IUser alice = LookUp("alice");
            // ripolicy selects the policy whose pictograph settings the API uses; the FIDO test
            // sets it the same way.
            alice.SessionAccount.SetSettingAsString("useridentity", "ripolicy", "pol-pictograph");
            var api = (IPictograph)_server.GetPictographAPI();
            PictographGrid[] grids = api.LoadPictures(alice, _settings, out string cookie);
            Assert.Equal(3, grids.Length);
            var mine = new[] { "img03", "img07", "img12" };
            // Takes alice's one image from each of the three grids, in grid order. Single throws
            // if a grid holds none or more than one of them. The cookie from LoadPictures goes
            // back with the picks.
            List<string> picks = grids.Select(g => g.Single(p => mine.Contains(p.ID)).ID).ToList();
            Assert.True(api.VerifyUser(alice, _settings, cookie, picks, string.Empty));
        }

        [Fact]
        public void PortalChallengeQuestions()
        {
            IUser alice = LookUp("alice");
            // Answers are looked up by the question text. The server asks two of the three, and an
            // unexpected question would throw KeyNotFoundException.
            var answers = new Dictionary<string, string> { ["First pet's name?"] = "rex", ["City of birth?"] = "springfield", ["Favourite colour?"] = "green" };
            var api = (IPortalAPI)_server.GetPortalAPI();
            List_Challenge_Question asked = api.GetChallengeQuestions(alice, _settings);
            Assert.Equal(2, asked.questions.Count);
            var challenges = asked.questions.Select(q => new QuestionsAndAnswer { question = q, answer = answers[q] }).ToList();
            Assert.True(api.VerifyChallengeResponse(alice, challenges, _settings));
        }

        [Fact]
        public void FidoDeviceLookup()
        {
            var api = (IFidoAPI)_server.GetFidoAPI();
            IUser alice = LookUp("alice"), bob = LookUp("bob");
            alice.SessionAccount.SetSettingAsString("useridentity", "ripolicy", "pol-fido");
            bob.SessionAccount.SetSettingAsString("useridentity", "ripolicy", "pol-fido");
            // alice's options list one allowed credential whose first transport is "usb". bob gets
            // null and the message below.
            Assert.Equal("usb", api.GetDeviceDetails(alice, _settings, out string none).publicKeyCredentialRequestOptions.allowCredentials.Single().transports[0]);
            Assert.Null(api.GetDeviceDetails(bob, _settings, out string message));
            Assert.Equal("The authenticating user has no registered device", message);
        }

        [Fact]
        public void QRCodeIdentifiesUser()
        {
            IUser user = _factory.NewUser();
            // No lookup is done here: the code alone fills in the user's id and user name.
            Assert.True(((IQRCode)_server.GetQRCodeAPI()).VerifyUser(user, "QR-ALICE-7f3e9a", _settings));
            Assert.Equal("u-1001", user.UserID);
            Assert.Equal("alice", user.SessionAccount.GetSettingAsString("useridentity", "username"));
        }

        [Fact]
        public void UserAgreementShownAndAccepted()
        {
            IUser alice = LookUp("alice");
            var api = (IAgreementAPI)_server.GetAgreementAPI();
            // Agreement "ua-1" has this title and must be accepted; accepting it returns true.
            UserAgreementAuthn agreement = api.GetUserAgreement(alice, _settings, "ua-1");
            Assert.Equal("Acceptable use of this workstation", agreement.title);
            Assert.True(agreement.agreementRequired);
            Assert.True(api.VerifyUserAgreement(alice, _settings, "ua-1", true));
        }

        // Recovery as the forgot-password screen starts it: init, user name, then the reset policy.
        ForgotInitResponse StartRecovery(IUser user, string username, string resetPolicy, string firstStep)
        {
            // Sets the static base URL and client that the forgot view models share, as the screen
            // does, before the later steps run.
            var forgot = (IForgotAPI)_server.GetForgotAPI();
            ForgotInitResponse init = forgot.InitForgot(_settings, false);
            ForgotViewModelBase.baseurl = init.base_url;
            ForgotViewModelBase.client = init.client;
            // Step one sends the user name for password recovery and must answer "mfa_policy". The
            // policy choice then picks the reset policy, and its reply type names the first
            // method, such as totp, sms or pingMe.
            ForgotAuthnStepOneResponse one = forgot.ForgotAuthnStepOne(user, _settings, new ForgotAuthnStepOneRequest { type = init.type, id = init.id, isPasswordRecovery = true, username = username });
            Assert.Equal("mfa_policy", one.type);
            ForgotPasswordChoiceResponse choice = forgot.ForgotAuthnStepOneRevise(user, _settings, new ForgotPasswordChoiceRequest { type = "policyChoice", id = one.id, policyId = resetPolicy });
            Assert.Equal(firstStep, choice.type);
            // Returned so callers can pass its id, base_url and client to the method's recovery
            // check.
            return init;
        }

        [Fact]
        public void ForgotPasswordFromStartToReset()
        {
            IUser bob = LookUp("bob");
            ForgotInitResponse init = StartRecovery(bob, "bob", "rp-totp", "totp");
            var totp = new ForgotAuthnStepTwoRequestTotp { type = "totp", id = init.id, otpCode = Totp("MJXWELLUN52HALLTMVSWILJQGAYDAMBS") };
            // A passed recovery check leaves a recovery token in the session account, which is
            // read here for the reset.
            Assert.True(((IOTPAPI)_server.GetOTPAPI()).VerifyRecoveryPasswordUser(bob, _settings, totp, init.base_url, init.client));
            string recoveryToken = bob.SessionAccount.GetSettingAsString("useridentity", "recoverytoken");

            // The prompt restarts a recovery on the shared client; the reset goes on with it.
            var forgot = (IForgotAPI)_server.GetForgotAPI();
            // A restart with true answers with type "username". The reset then uses bob's id and
            // the saved recovery token.
            Assert.Equal("username", forgot.InitForgot(_settings, true).type);
            ForgotPasswordResetInitResponse reset = forgot.ForgotResetInit(_settings, new ForgotPasswordResetInitRequest { userId = bob.UserID, recoveryToken = recoveryToken });
            // ForgotPasswordTest turns down "password". The update then sets the new password, and
            // the fixture records it for later tests.
            Assert.False(forgot.ForgotPasswordTest(_settings, new ForgotPasswordUpdateRequest { token = reset.token, newPassword = "password" }).Success);
            Assert.True(forgot.ForgotPasswordUpdate(_settings, new ForgotPasswordUpdateRequest { token = reset.token, newPassword = "River!Reset2025" }).result);
            _ids.BobPassword = "River!Reset2025";
            Assert.True(((IPasswordAPI)_server.GetPasswordAPI()).VerifyUser(bob, "River!Reset2025", _settings));
        }

        [Fact]
        public void RecoveryBySmsAndPingMeEndsWithTheirTokenStep()
        {
            IUser alice = LookUp("alice");
            ForgotInitResponse init = StartRecovery(alice, "alice", "rp-sms", "sms");
            // The code is the newest SMS line for alice in the outbox.
            var sms = new ForgotAuthnStepTwoRequestSMS { type = "sms", id = init.id, otpCode = _ids.LastCode("sms", "alice") };
            Assert.True(((ISMSAPI)_server.GetSMSAPI()).VerifyRecoveryPasswordUser(alice, _settings, sms, init.base_url, init.client));
            // A passed SMS recovery check sets the session's mfaauthtype to recoveryTokenAuthn.
            Assert.Equal("recoveryTokenAuthn", alice.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype"));

            // A fresh lookup gives a new user and session for the second recovery.
            alice = LookUp("alice");
            StartRecovery(alice, "alice", "rp-pingme", "pingMe");
            // The ordinary PingMe check also completes a recovery started on this session, leaving
            // the same auth type and a recovery token.
            Assert.True(((IPingMeAPI)_server.GetPingMeAPI()).VerifyUser(alice, _settings));
            Assert.Equal("recoveryTokenAuthn", alice.SessionAccount.GetSettingAsString("useridentity", "mfaauthtype"));
            Assert.NotEmpty(alice.SessionAccount.GetSettingAsString("useridentity", "recoverytoken"));
        }

        [Fact]
        public void ForgotUsernameSentByEmail()
        {
            var api = (IForgotUsernameAPI)_server.GetForgotUsernameAPI();
            // Init must succeed before SendUsername. The outbox line on channel email-username
            // carries the user name in the field LastCode returns.
            Assert.True(api.InitForgotUsername(_settings).Success);
            Assert.True(api.SendUsername("alice@example.test", ResponseType.Email, _settings));
            Assert.Equal("alice", _ids.LastCode("email-username", "alice"));
            // An unknown address gives false.
            Assert.False(api.SendUsername("nobody@example.test", ResponseType.Email, _settings));
        }

        [Fact]
        public void ClaimMyAccount()
        {
            var api = (IClaimAPI)_server.GetClaimAPI();
            // The init id carries through all three steps. Step one identifies the account by
            // attributes, and step two sets the password and reports through out flags whether
            // questions or the helpdesk come next.
            ClaimInitResponse init = api.InitClaim(_settings);
            var who = new Dictionary<string, string> { ["username"] = "bob", ["email"] = "bob@example.test" };
            Assert.True(api.ClaimStepOne(_settings, new ClaimStepOneRequest { id = init.id, attributes = who }).Success);
            ClaimStepTwoResponse two = api.ClaimStepTwo(_settings, new ClaimStepTwoRequest { id = init.id, password = "Sunny#Claimed2025" }, out bool userQuestions, out bool helpdesk);
            Assert.True(two.Success && userQuestions && !helpdesk);
            // bob's password is now the claimed one, so the fixture records it.
            _ids.BobPassword = "Sunny#Claimed2025";
            // Answers the first two offered setup questions, both with the same text.
            var answers = two.challengeSetup.userQuestions.Take(2).Select(q => new QuestionsAndAnswer { question = q, answer = "answer" }).ToList();
            Assert.True(api.ClaimStepThree(_settings, new ClaimStepThreeRequest { id = init.id, userQuestions = answers }));
        }
    }
}
