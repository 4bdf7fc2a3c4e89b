using ZALNERO.ForgotUsername.JSON;
using ZALNERO.Interfaces;

namespace ZALNERO.ForgotUsername
{
    public interface IForgotUsernameAPI
    {
        ForgotUsernameInitResponse InitForgotUsername(ISettings settings);

        // Sends the user name to the e-mail address or mobile number given in forgotUsername.
        bool SendUsername(string forgotUsername, ResponseType methodType, ISettings settings);
    }

    public enum ResponseType
    {
        None,
        Email,
        Sms
    }
}

namespace ZALNERO.ForgotUsername.JSON
{
    public class ForgotUsernameInitResponse
    {
        /// <summary>
        /// This starts true, so a response counts as failed only when it is set false.
        /// </summary>
        public bool Success { get; set; } = true;
        public bool enabled { get; set; }
        public bool emailEnabled { get; set; }
        public bool smsEnabled { get; set; }
        public bool captchaEnabled { get; set; }
    }

    public class ForgotUsernameSend
    {
        public string email { get; set; }
        public string sms { get; set; }
    }

    public class ForgotUsernameResult
    {
        /// <summary>
        /// True when the user name was sent.
        /// </summary>
        public bool result { get; set; }
    }
}
