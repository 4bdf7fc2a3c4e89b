/*
 * Holds the shared constants of the API: integer result codes for authentication and enrollment,
 * plus section and key names for user, workstation, UI, communication and claim settings. Section
 * names and key names are kept as separate constants. Indexed entries are built by passing a
 * number to string.Format with one of the method or claim templates. Any two pieces of code that
 * read or write the same setting agree on its spelling only by using these constants.
 */
using System;

namespace ZALNERO.RapidIdentityAPI
{
    /// <summary>
    /// These are plain Int32 constants rather than an enum, so callers compare results with == and
    /// can pass any integer, including values outside this list.
    /// </summary>
    public static class AuthOrEnrollResult
    {
        public const Int32 Undefined = -1;
        /// <summary>
        /// Authenticated, Enrolled and Success all share the value 0, so a result of 0 alone cannot
        /// tell them apart; the caller must know whether an authentication or an enrollment ran.
        /// </summary>
        public const Int32 Authenticated = 0;
        public const Int32 Enrolled = 0;
        public const Int32 Success = 0;
        public const Int32 Failed = 1;
        public const Int32 Canceled = 2;
        public const Int32 AccountLocked = 3;
        public const Int32 NotEnrolled = 4;
        public const Int32 AlreadyEnrolled = 5;
        public const Int32 MaxAttempts = 6;
        public const Int32 DeviceNotPresent = 7;
        public const Int32 DeviceTimeout = 8;
        public const Int32 UserTimeout = 9;
        public const Int32 TryAnotherMethod = 10;
        /// <summary>
        /// The literal 0x80000000 does not fit in Int32, so the cast must be unchecked; it yields
        /// int.MinValue, -2147483648, which is below every other code here.
        /// </summary>
        public const Int32 UserDefineAuthenticationResultBase = unchecked((int)0x80000000);
    }

    public static class UASettings
    {
        public const string SEC_AUTHENTICATION = "Authentication";
        /// <summary>
        /// This is a path under the Authentication section, written in the same slash form that the
        /// method and claim templates use.
        /// </summary>
        public const string SEC_REQ_METHODS = "Authentication/RequiredMethods";
        public const string KEY_COUNT = "KeyCount";
        public const string REQ_HAVE = "Have";
        public const string REQ_ARE = "Are";
        public const string REQ_KNOW = "Know";
        /// <summary>
        /// This is an index template: string.Format(METHOD_INDEX, 10) gives
        /// "Authentication/method0A". X2 pads to at least two uppercase hex digits, so an index of
        /// 300 gives "Authentication/method12C".
        /// </summary>
        public const string METHOD_INDEX = "Authentication/method{0:X2}";
    }

    public static class WKSSettings
    {
        public const string SEC_AUTHENTICATION = "Workstation";
        public const string KEY_COUNT = "KeyCount";
        /// <summary>
        /// This is the same template as UASettings.METHOD_INDEX but under the Workstation section,
        /// so index 1 gives "Workstation/method01".
        /// </summary>
        public const string METHOD_INDEX = "Workstation/method{0:X2}";
        public const string KEY_WORKSTATION_ID = "WorkstationID";
        public const string DEFAULT_DOMAIN = "DefaultDomain";
        public const string FUS_CONFIGURATION = "FUSConfiguration";
    }

    public static class UISettings
    {
        public const string SEC_USER_IDENTITY = "useridentity";
        public const string USER_NAME = "username";
        public const string SESSION_PASSWORD = "password";
        public const string SESSION_TOKEN = "token";
        public const string RECOVERY_TOKEN = "recoverytoken";
        public const string PASSWORD_RECOVERYID = "passwordrecoveryid";
        public const string INVALID_USER = "invaliduser";
        public const string SESSION_CHALLENGES = "challenges";
        public const string SELECTED_IMAGES_IDS = "selectedimageids";
        public const string CHALLANGE_QUESTIONS = "challangequestions";
        public const string PASSWORD_RELATED_BUTTONS = "passwordrelatedbuttons";
        public const string STEP_TYPE = "steptype";
        public const string TYPE = "type";
        public const string MFA_PASSWORD_RECOVER = "mfapasswordrecover";

        public const string MFA_AUTH_TYPE = "mfaauthtype";

        public const string PASSWORD_POLICY = "passwordpolicy";
        public const string IS_UPDATED = "isupdated";
        public const string IS_PASSWORD_UPDATE_CANCEL = "iscancel";
        public const string IS_PASSWORD_POLICY_RECOVER = "ispasswordpolicyrecover";
        public const string IS_MFA_POLICY = "ismfapolicy";
        public const string USER_AGREEMENT_ID = "useragreementid";
        public const string USER_AGREEMENT_EVERY_TIME = "useragreementeverytime";
        public const string USER_AGREEMENT_AUTHN = "useragreementauthn";
        public const string FORGOT_POLICY_AGREEMENT_TYPE = "forgotpolicyagreementtype";
        public const string IS_FORGOT_POLICY_AGREEMENT = "isforgotpolicyagreement";
        public const string IS_FORGOT_INIT = "isforgotinit";
        public const string IS_MFAFORGOT_INQUEUE = "ismfaforgotinqueue";
        public const string IS_fORGOT_COMPLETE = "isforgotcomplete";
        public const string IS_MAIN_SCREEN = "ismainscreen";
        public const string RI_POLICY = "ripolicy";
        public const string IS_FORGOT_ENABLE = "isforgotenable";

        #region Automation Settings
        /// <summary>
        /// Unlike the other UISettings constants, this holds display text rather than a key name.
        /// </summary>
        public static class Automation
        {
            public const string BUSY_SPINNER_TEXT = "Processing your request";
        }
        #endregion
    }
    public static class CommunicationSettings
    {
        public const string SEC_COMMUNICATIONS = "Communications";
        public const string Rest_URL = "RestURL";

    }

    public static class ClaimSettings
    {
        public const string ClaimsSection = "Authenication Claims";
        public const string NumberofClaims = "Count";
        /// <summary>
        /// The value is joined at compile time from ClaimsSection, so renaming the section changes
        /// every claim key; index 0 gives "Authenication Claims/claim00".
        /// </summary>
        public const string ClaimID = ClaimsSection + "/claim{0:X2}";
        public const string ClaimValue = "value";
    }
}
