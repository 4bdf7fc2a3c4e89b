namespace ZALNERO.Auth.QRCode.CP.Properties
{
    /// <summary>
    /// The QR code plugin's texts.
    /// </summary>
    internal static class Resources
    {
        internal static string AuthenticationFailedMessage => "QR code authentication failed. Please try again.";
    }
}
