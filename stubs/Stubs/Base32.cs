// Stand-in for the Wiry.Base32 encoder: hands on to Otp.NET's RFC 4648 Base32.
namespace Wiry.Base32
{
    public class Base32Encoding
    {
        public static readonly Base32Encoding Standard = new Base32Encoding();

        public byte[] ToBytes(string encoded)
        {
            return OtpNet.Base32Encoding.ToBytes(encoded);
        }

        public string GetString(byte[] data)
        {
            return OtpNet.Base32Encoding.ToString(data);
        }
    }
}
