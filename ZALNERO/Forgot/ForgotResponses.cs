/*
 * Data classes for the bodies sent to and returned by the forgot-password API, which the view
 * model chains step by step. The id and type of ForgotInitResponse go into
 * ForgotAuthnStepOneRequest. The type of the step one reply selects the authentication type, and
 * its resetPasswordPolicies list the methods on offer. The userId and recoveryToken of step two go
 * into ForgotPasswordResetInitRequest. The token in that reply then travels with the new password
 * in ForgotPasswordUpdateRequest, which serves both for testing and for applying it.
 */
using System.Collections.Generic;


namespace ZALNERO.Forgot
{
    /// <summary>
    /// Sent first: id and type are copied from the init reply, the view model always sets
    /// isPasswordRecovery to true, and username is the account being recovered.
    /// </summary>
    public class ForgotAuthnStepOneRequest
    {
        public string type { get; set; }
        public string id { get; set; }
        public bool isPasswordRecovery { get; set; }
        public string username { get; set; }
    }

    /// <summary>
    /// Names the chosen reset policy by policyId, along with the id and type of the flow.
    /// </summary>
    public class ForgotPasswordChoiceRequest
    {
      public string type { get; set; }
      public string id { get; set; }
      public string policyId { get; set; }
    }

    public class ForgotPasswordChoiceResponse
    {
      public string type { get; set; }
      public string id { get; set; }
      public ClaimAccountLink claimAccountLink { get; set; }
      public List<HelpLink> helpLinks { get; set; }
      public bool enableDefaultPasswordHelp { get; set; }
      public bool iframeEnabled { get; set; }
      public string pageTitle { get; set; }
      public string logoDescription { get; set; }
    }

    /// <summary>
    /// Reply to step one. AuthType parses type as an AuthenticationType name, and MFA_Authtype
    /// overwrites it. GetMFAPluginClass walks resetPasswordPolicies to build the method choices, so
    /// that list must be non-null when that method runs.
    /// </summary>
    public class ForgotAuthnStepOneResponse
    {
        /// <summary>
        /// Starts as true, so it stays true unless something sets it to false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string type { get; set; }
        public string id { get; set; }
        public ClaimAccountLink claimAccountLink { get; set; }
        public List<HelpLink> helpLinks { get; set; }
        public ResponseStep step { get; set; }
        public bool iframeEnabled { get; set; }
        public bool enableDefaultPasswordHelp { get; set; }
        public ErrorMessage error { get; set; }
        public List<ResetPasswordPolicies> resetPasswordPolicies { get; set; } 
}

    /// <summary>
    /// One reset policy. Its id is copied into forgotPolicyID of each matching auth policy, and the
    /// type of each entry in methods is looked up among the workstation policies.
    /// </summary>
    public class ResetPasswordPolicies
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<Methods> methods { get; set; }
    }

    public class Methods
    {
        public string type { get; set; }
    }

    public class ErrorMessage
    {
        public string type { get; set; }
        public string message { get; set; }
}

    /// <summary>
    /// The challenge that a step one reply carries: question texts, a jagged array of pictograph
    /// images, or PingMe identities.
    /// </summary>
    public class ResponseStep
    {
        public string type { get; set; }
        public List<string> challengeQuestions { get; set; }
        public PictoArrayJSONData[][] challenges { get; set; }
        public PingMeArrayJSONData[] identities { get; set; }
    }

    public class PingMeArrayJSONData
    {
        public string username { get; set; }
    }
    /// <summary>
    /// Carries one identity of the same shape as the entries in ResponseStep.identities.
    /// </summary>
    public class RequestStepPingMe
    {
        public string type { get; set; }
        public PingMeArrayJSONData identity { get; set; }
    }

    public class RequestStepPingMePoll
    {
        public string type { get; set; }
    }

    public class PictoArrayJSONData
    {
        public string altText;
        public string id { get; set; }
        public string url { get; set; }
    }

    public class QuestionsAndAnswer
    {
        public string question { get; set; }
        public string answer { get; set; }
    }

    /// <summary>
    /// Question and answer pairs, sent as the step inside ForgotAuthnStepTwoRequestPortalChallange.
    /// </summary>
    public class RequestStep
    {
        public string type { get; set; }
        public List<QuestionsAndAnswer> questionsAndAnswers { get; set; }
    }

    /// <summary>
    /// Each step two request below carries the flow id and type plus one method's answer: an OTP
    /// code, an email code, question answers, chosen image ids, a TOTP code with a defer flag, a
    /// PingMe identity or poll, or Duo data with a transaction id.
    /// </summary>
    public class ForgotAuthnStepTwoRequestSMS
    {
        public string type { get; set; }
        public string id { get; set; }
        public string otpCode { get; set; }
    }

    public class ForgotAuthnStepTwoRequestEmail
    {
        public string type { get; set; }
        public string id { get; set; }
        public string emailAuthCode { get; set; }
    }

    public class ForgotAuthnStepTwoRequestPortalChallange
    {
        public string type { get; set; }
        public string id { get; set; }
        public RequestStep step { get; set; }
    }

    public class ForgotAuthnStepTwoRequestPictograpph
    {
        public string type { get; set; }
        public string id { get; set; }
        public RequestStepPictograph step { get; set; }
    }

    public class ForgotAuthnStepTwoRequestTotp
    {
        public string type { get; set; }
        public string id { get; set; }
        public bool defer { get; set; }
        public string otpCode { get; set; }
    }

    public class ForgotAuthnStepTwoRequestPingme
    {
        public string type { get; set; }
        public string id { get; set; }
        public RequestStepPingMe step { get; set; }
    }
    public class ForgotAuthnStepTwoRequestPingmePoll
    {
        public string type { get; set; }
        public string id { get; set; }
        public RequestStepPingMePoll step { get; set; }
    }

    public class ForgotAuthnStepTwoRequestDuo
    {
        public string type { get; set; }
        public string id { get; set; }
        public bool isPasswordRecovery { get; set; }
        public string username { get; set; }
        public string transactionId { get; set; }
    }

    /// <summary>
    /// Holds one request per method in separate properties; it has no slot for email or for the
    /// PingMe poll.
    /// </summary>
    public class ForgotAuthnStepTwoRequest
    {
        public ForgotAuthnStepTwoRequestSMS sms { get; set; }
        public ForgotAuthnStepTwoRequestPortalChallange portalchallange { get; set; }
        public ForgotAuthnStepTwoRequestPictograpph pictograph { get; set; }
        public ForgotAuthnStepTwoRequestTotp totp { get; set; }
        public ForgotAuthnStepTwoRequestPingme pingme { get; set; }
        public ForgotAuthnStepTwoRequestDuo duo { get; set; }
    }

    /// <summary>
    /// Step two result. ForgotAuthnStepTwo fills only recoveryToken, userId and Success; the
    /// agreement fields share their names with UserAgreementAuthn.
    /// </summary>
    public class ForgotAuthnStepTwoResponse
    {
        /// <summary>
        /// Defaults to true, like the other replies.
        /// </summary>
        public bool Success { get; set; } = true;
        public string type { get; set; }
        public string passwordResetUrl { get; set; }
        public string userId { get; set; }
        public string recoveryToken { get; set; }
        public  ForgotAuthnStepOneResponse AuthnStepOneResponse { get; set; }
        public string id { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public string agreementMessage { get; set; }
        public bool agreementRequired { get; set; }
}

    public class UserAgreementAuthn
    {
        public string id { get; set; }
        public string name { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public string agreementMessage { get; set; }
        public bool agreementRequired { get; set; }
        public bool read { get; set; }
}

    public class RequestStepPictograph
    {
        public string type { get; set; }
        public List<string> imageIds { get; set; }
    }

    public class ClaimAccountLink
    {
        public string href { get; set; }
        public string displayName { get; set; }
    }

    public class HelpLink
    {
        public string href { get; set; }
        public string displayName { get; set; }
    }

    /// <summary>
    /// Reply to the init call. Besides flags for captcha, QR scanning, Kerberos and help options,
    /// it carries base_url and an HttpClient; the view model copies both into its static baseurl
    /// and client.
    /// </summary>
    public class ForgotInitResponse
    {
        public bool Success { get; set; } = true;
        public string type { get; set; }
        public string id { get; set; }
        public bool allowQRCodeScan { get; set; }
        public bool allowKerberos { get; set; }
        public bool forgotPasswordCaptchaEnabled { get; set; }
        public bool forgotUsernameCaptchaEnabled { get; set; }
        public bool claimAccountCaptchaEnabled { get; set; }
        public ClaimAccountLink claimAccountLink { get; set; }
        public List<HelpLink> helpLinks { get; set; }
        public bool iframeEnabled { get; set; }
        public bool enableDefaultPasswordHelp { get; set; }
        public string base_url { get; set; }
        public System.Net.Http.HttpClient client { get; set; }
        public bool enableForgotUsernameHelp { get; set; }
    }

    /// <summary>
    /// Opens the reset with the userId and recoveryToken from step two; ForgotResetInit always
    /// sends currentPassword as an empty string.
    /// </summary>
    public class ForgotPasswordResetInitRequest
    {
        public string userId { get; set; }
        public string recoveryToken { get; set; }
        public string currentPassword { get; set; }
    }

    /// <summary>
    /// Its token is copied into every ForgotPasswordUpdateRequest, and passwordPolicy holds the
    /// rules for the new password.
    /// </summary>
    public class ForgotPasswordResetInitResponse
    {
        public bool Success { get; set; } = true;
        public string token { get; set; }
        public PasswordPolicy passwordPolicy { get; set; }
    }

    /// <summary>
    /// One character class of a password policy, with min and max counts.
    /// </summary>
    public class CharSet
    {
        public string id { get; set; }
        public string type { get; set; }
        public int min { get; set; }
        public int max { get; set; }
    }

    public class MatchingAttributes
    {
        public string id { get; set; }
        public string friendlyName { get; set; }
    }

    /// <summary>
    /// Rules for the new password: length bounds, character sets, matching against user attributes,
    /// and blacklists, each with flags for case sensitivity and whole-value matching.
    /// </summary>
    public class PasswordPolicy
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int minLength { get; set; }
        public int maxLength { get; set; }
        public List<CharSet> charSets { get; set; }
        public int requiredCharSets { get; set; }
        public bool allowRandomPassword { get; set; }
        public List<MatchingAttributes> matchingAttributes { get; set; }
        public bool matchingAttributesCaseSensitive { get; set; }
        public bool matchingAttributesMatchEntire { get; set; }
        public List<string> blackListed { get; set; }
        public bool blackListCaseSensitive { get; set; }
        public bool blackListMatchEntire { get; set; }
        public List<string> blackListRegexes { get; set; }
        public bool defaultForceUserPasswordChange { get; set; }
    }

    /// <summary>
    /// The same shape serves both the test call and the final update; only the API method that
    /// receives it differs.
    /// </summary>
    public class ForgotPasswordUpdateRequest
    {
        public string token { get; set; }
        public string newPassword { get; set; }
    }

    /// <summary>
    /// result and details carry the server's answer; Success starts as true, as in the other
    /// replies.
    /// </summary>
    public class ForgotPasswordUpdateResponse
    {
        public bool Success { get; set; } = true;
        public bool result { get; set; }
        public string details { get; set; }
    }
}
