using System;
using System.Security.Cryptography;

namespace Zensatra.Utils
{
    public static class HashUtility
    {
        /// <summary>
        /// SHA-256 as lowercase hex, the form of the server's &lt;bundle url&gt;.hash.txt.
        /// </summary>
        public static string GetHashString(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }
    }
}
