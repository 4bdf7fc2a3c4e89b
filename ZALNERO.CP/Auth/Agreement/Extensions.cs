using System.Net;
using System.Text.RegularExpressions;

namespace ZALNERO.Auth.Agreement.CP
{
    /// <summary>
    /// Text helpers for showing the agreement.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// The agreement's HTML as plain text: line breaks and paragraph ends become new lines, other
        /// tags are dropped and entities decoded. An agreement with no text gives the fallback.
        /// </summary>
        public static string HtmlToPlainText(string html, string fallback)
        {
            string text = Regex.Replace(html ?? string.Empty, @"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|h\d)\s*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
            return text.Length > 0 ? text : fallback ?? string.Empty;
        }
    }
}
