namespace ZALNERO.Offline.Enrollment.Services.Interfaces
{
    /// <summary>
    /// TOTP service.
    /// </summary>
    public interface ITotpService
    {
        /// <summary>
        /// Sets the secret (seed) for TOTP operations.
        /// </summary>
        void SetSeed(byte[] seed);
        /// <summary>
        /// Same seed as the byte overload, given as text.
        /// </summary>
        void SetSeed(string seed);
        /// <summary>
        /// Gets totp enrollment uri.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="issuer"></param>
        /// <returns></returns>
        string GetTotpEnrollmentUri(string userName,out string token, string issuer = "RI");
        /// <summary>
        /// Validates the TOTP code.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="allowedDrift">Defaulted to 1.</param>
        /// <returns></returns>
        bool ValidateTotp(string code, int allowedDrift = 1);
    }
}
