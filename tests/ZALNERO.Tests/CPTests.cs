using System.Collections.Generic;
using Xunit;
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
            PolicyHelper.PoliciesFromSettings(_factory, workstation, _factory.CurrentConfiguration(), "Workstation", "KeyCount", "Workstation/method{0:X2}");
            IUser user = _factory.NewUser();
            user.AuthPolicies = new List<IAuthPolicies> { PolicySet("password", PolicyType.Know), PolicySet("totp", PolicyType.Have) };
            var vm = new ZALNERO.Auth.CP.UserAuthPromptViewModel { User = user };
            vm.ApplyPolicies(workstation, user.AuthPolicies[0]);
            Assert.Equal("password", Assert.Single(vm.KnowAuthMethods).ID);

            vm.NextCommand.Execute(null);
            Assert.Empty(vm.KnowAuthMethods);
            Assert.Equal("totp", Assert.Single(vm.HaveAuthMethods).ID);
            vm.StopInactivityTimer();
        }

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
            Assert.True(vm.InitForgotUsernameProcess());
            Assert.True(vm.CheckUserMessage(null));
            Assert.Equal(ZALNERO.ForgotUsername.ResponseType.Email, vm.CheckInputType("alice@example.test"));
            Assert.True(vm.CheckButtonVisibility("+1 555 000 1001"));
            Assert.False(vm.CheckButtonVisibility("alice"));
        }

        class Forgot : ZALNERO.Forgot.ForgotViewModelBase
        {
            public Forgot(string stepOneType) { _AuthnStepOneResponse = new ZALNERO.Forgot.ForgotAuthnStepOneResponse { type = stepOneType }; }
            protected override void CreateCommandButtons() { }
            protected override void OnButtonStateChange() { }
        }

        // The forgot window (031) switches on AuthType: the server's step one, then, for an expired password, the reset step 049 stores.
        [Fact]
        public void ForgotStepOneThenTheExpiredPasswordResetStep()
        {
            var vm = new Forgot("mfa_policy");
            Assert.Equal(ZALNERO.Forgot.AuthenticationType.mfa_policy, vm.AuthType);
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
            Assert.True(ZALNERO.Auth.Duo.CP.SendAgainCommand.VerifyPasscode(user, settings, null, "246810").Result);
            Assert.False(ZALNERO.Auth.Duo.CP.SendAgainCommand.VerifyPasscode(user, settings, null, "000000").Result);
        }

        [Fact]
        public void ClaimAccountChecksWhoTheUserIsBeforeTheNewPassword()
        {
            var vm = new ZALNERO.Claim.CP.ClaimViewModel();
            Assert.True(vm.Start(_factory.CurrentConfiguration()));
            vm.Fields[0].Value = "bob";
            vm.Fields[1].Value = "someone@example.test";
            vm.Next();
            Assert.Equal(ZALNERO.Claim.CP.ClaimViewModel.WhoAreYou, vm.Step);
            Assert.NotEmpty(vm.UserMessage);

            vm.Fields[1].Value = "bob@example.test";
            vm.Next();
            Assert.Equal(ZALNERO.Claim.CP.ClaimViewModel.NewPassword, vm.Step);
            Assert.True(vm.Fields[0].IsSecret);
        }
    }
}
