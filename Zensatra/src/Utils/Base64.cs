using System;
using System.Text;

namespace Zensatra.Utils
{
    /// <summary>
    /// Base64 and base64url (RFC 4648 §5) helpers for the PKCE values and the JWT segments.
    /// </summary>
    public static class Base64
    {
        /// <summary>
        /// base64url without padding.
        /// </summary>
        public static string URLEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// base64url (padded or not) to UTF-8 text.
        /// </summary>
        public static string URLDecode(string s)
        {
            return Encoding.UTF8.GetString(Decode(Pad(s.Replace('-', '+').Replace('_', '/'))));
        }

        /// <summary>
        /// Appends '=' until the length is a multiple of 4.
        /// </summary>
        public static string Pad(string s)
        {
            return s.Length % 4 == 0 ? s : s.PadRight(s.Length + 4 - s.Length % 4, '=');
        }

        public static byte[] Decode(string s)
        {
            return Convert.FromBase64String(s);
        }
    }
}
