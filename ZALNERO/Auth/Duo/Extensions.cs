using System.Linq;

namespace ZALNERO.Auth.Duo
{
    /// <summary>
    /// String helpers for showing phone numbers.
    /// </summary>
    public static class Extensions
    {
        public static string RemoveSpecialCharacters(string value)
        {
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// The last length characters, or the whole string when it is shorter.
        /// </summary>
        public static string Right(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(value.Length - length);
        }
    }
}
