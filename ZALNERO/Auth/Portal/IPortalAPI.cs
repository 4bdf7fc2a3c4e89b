/*
 * Declares the challenge-question server calls: fetch a user's questions, check the answers at
 * sign-in, or check them for a recovery step using a given base URL and HTTP client.
 */
using System.Collections.Generic;
using System.Net.Http;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Portal
{
    public interface IPortalAPI
    {
        // Null when the questions could not be fetched.
        List_Challenge_Question GetChallengeQuestions(IUser user, ISettings settings);

        bool VerifyChallengeResponse(IUser user, List<QuestionsAndAnswer> challenges, ISettings settings);

        bool VerifyChallangeResponsePasswordRecovery(IUser user, ISettings settings, ForgotAuthnStepTwoRequest request, string Forgot_baseurl, HttpClient Forgot_client);
    }

    /// <summary>
    /// What a question fetch gives back: a success flag and the question texts.
    /// </summary>
    public class List_Challenge_Question
    {
        public bool success { get; set; }
        public List<string> questions { get; set; }
    }
}
