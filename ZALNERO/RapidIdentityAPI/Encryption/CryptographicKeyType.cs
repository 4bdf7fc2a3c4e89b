/*
 * Two key kinds, AES and HMAC, numbered 0 and 1.
 */
namespace ZALNERO.RapidIdentityAPI.Encryption
{
    public enum CryptographicKeyType
    {
        AES  = 0,
        HMAC = 1
    }
}
