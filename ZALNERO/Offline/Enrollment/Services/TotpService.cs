using OtpNet;
using ZALNERO.Offline.Enrollment.Services.Interfaces;

namespace ZALNERO.Offline.Enrollment.Services
{
    /// <summary>
    /// TOTP seeds and codes (RFC 6238, 30-second steps, 6 digits) for the offline enrollment and sign-in.
    /// </summary>
    public class TotpService : ITotpService
    {
        private byte[] _seed;

        public void SetSeed(byte[] seed)
        {
            _seed = seed;
        }

        /// <summary>
        /// The seed in its Base32 spelling, as the enrollment URI carries it.
        /// </summary>
        public void SetSeed(string seed)
        {
            _seed = Base32Encoding.ToBytes(seed);
        }

        /// <summary>
        /// Makes a new 160-bit seed, keeps it, hands it back in Base32 and returns the otpauth URI for the QR code.
        /// </summary>
        public string GetTotpEnrollmentUri(string userName, out string token, string issuer = "RI")
        {
            _seed = KeyGeneration.GenerateRandomKey(20);
            token = Base32Encoding.ToString(_seed);
            return new OtpUri(OtpType.Totp, token, userName, issuer).ToString();
        }

        public bool ValidateTotp(string code, int allowedDrift = 1)
        {
            return _seed != null && new Totp(_seed).VerifyTotp(code, out long step, new VerificationWindow(allowedDrift, allowedDrift));
        }
    }
}
