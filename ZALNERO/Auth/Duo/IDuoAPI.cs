/*
 * Declares the Duo calls the sign-in flow uses and the data they exchange. The calls initialize a
 * user to list devices, authenticate by a chosen factor, enroll a user with an activation code,
 * poll that enrollment's status, and cancel a running verification.
 */
using System.Collections.Generic;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Duo
{
    public interface IDuoAPI
    {
        DuoInitResponse DuoInitialization(string userId, ISettings settings);

        // factor "push" and "passcode" verify the user; "sms" only sends the passcodes.
        bool DuoAuth(DuoAuthRequest duoAuthRequest, IUser user, ISettings settings);

        DuoEnrollmentResponse DuoEnrollment(string userId, ISettings settings);

        bool DuoEnrollStatus(DuoEnrollStatusRequest duoEnrollStatusRequest, ISettings settings);

        /// <summary>
        /// Takes no arguments, so it acts on whatever verification the implementing instance has
        /// running.
        /// </summary>
        void CancelVerify();
    }

    public class DuoAuthRequest
    {
        public string target { get; set; }
        public string factor { get; set; }
        public string device { get; set; }
        public string passcode { get; set; }
        public bool isPasswordRecovery { get; set; }
    }

    /// <summary>
    /// Result is "auth" when the user has devices to authenticate with.
    /// </summary>
    public class DuoInitResponse
    {
        public string Result { get; set; }
        /// <summary>
        /// Starts as an empty list, so a response whose Devices is never set enumerates as no
        /// devices.
        /// </summary>
        public List<Devices> Devices { get; set; } = new List<Devices>();
    }

    public class Devices
    {
        public string Device { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string DisplayName { get; set; }
        public List<string> Capabilities { get; set; }
        public int? SmsNextCode { get; set; }
    }

    public class DuoEnrollmentResponse
    {
        public string result { get; set; }
        public string duoUserId { get; set; }
        public string activationCode { get; set; }
        public string activationBarcode { get; set; }
    }

    public class DuoEnrollStatusRequest
    {
        public string target { get; set; }
        public string duoUserId { get; set; }
        public string activationCode { get; set; }
    }
}
