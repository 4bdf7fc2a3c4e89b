/*
 * Declares one call that checks scanned QR code data for a user.
 */
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.QRCode
{
    public interface IQRCode
    {
        bool VerifyUser(IUser user, string QRCodeData, ISettings settings);
    }
}
