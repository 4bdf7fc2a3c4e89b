/*
 * Declares the claim-account server calls and the shapes of their requests and responses. The
 * requests carry an id taken from the claim's responses. Step one's response brings a password
 * policy and step two's a challenge setup, which tell the caller what the next request must
 * supply.
 */
using System.Collections.Generic;
using System.Net;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Claim
{
    /// <summary>
    /// Claim my account: InitClaim first, then steps one (who are you), two (new password) and
    /// three (challenge answers), all under the id InitClaim returns.
    /// </summary>
    public interface IClaimAPI
    {
        ClaimInitResponse InitClaim(ISettings settings);

        ClaimStepOneResponse ClaimStepOne(ISettings settings, ClaimStepOneRequest request);

        /// <summary>
        /// Besides the response, the call gives two flags, IsUserQuestion and IsHelpDeskQuestion,
        /// for the caller to read with the challenge setup.
        /// </summary>
        ClaimStepTwoResponse ClaimStepTwo(ISettings settings, ClaimStepTwoRequest request, out bool IsUserQuestion, out bool IsHelpDeskQuestion);

        bool ClaimStepThree(ISettings settings, ClaimStepThreeRequest request);
    }

    public class ClaimInitResponse
    {
        /// <summary>
        /// Success starts true in each response class, so a response is a failure only where code
        /// sets it false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string id { get; set; }
        public string type { get; set; }
        public bool captchaEnabled { get; set; }
        public List<ClaimAttribute> attributes { get; set; }
    }

    public class ClaimAttribute
    {
        public string id { get; set; }
        public string label { get; set; }
    }

    public class ClaimStepOneRequest
    {
        public string id { get; set; }
        public Dictionary<string, string> attributes { get; set; }
    }

    public class ClaimStepOneResponse
    {
        public bool Success { get; set; } = true;
        public string id { get; set; }
        public string type { get; set; }
        public string userId { get; set; }
        public PasswordPolicy passwordPolicy { get; set; }
    }

    public class ClaimStepTwoRequest
    {
        public string id { get; set; }
        public string password { get; set; }
    }

    public class ClaimStepTwoResponse
    {
        public bool Success { get; set; } = true;
        /// <summary>
        /// The HTTP status of step two, kept beside Success and message.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        public string id { get; set; }
        public string type { get; set; }
        public string message { get; set; }
        public ChallengeSetup challengeSetup { get; set; }
    }

    public class ChallengeSetup
    {
        public List<string> userQuestions { get; set; }
        public List<string> helpdeskQuestions { get; set; }
        /// <summary>
        /// The number of answers the setup requires; the user and helpdesk question lists are kept
        /// apart.
        /// </summary>
        public int minimumAnswers { get; set; }
    }

    public class ClaimStepThreeRequest
    {
        public string id { get; set; }
        /// <summary>
        /// The chosen questions with their answers, sent under the claim id.
        /// </summary>
        public List<QuestionsAndAnswer> userQuestions { get; set; }
    }
}
