using System.Security.Cryptography;
using System.Text;

namespace HomeSeerShared
{
    /// <summary>
    /// SHA-1 of the UTF-8 bytes of a string.
    /// </summary>
    public static class Sha1Utils
    {
        /// <summary>
        /// The hash as 40 lowercase hex digits.
        /// </summary>
        public static string SHA1HashStringForUTF8String(string s)
        {
            StringBuilder hex = new StringBuilder(40);
            foreach (byte b in SHA1HashBytesForUTF8String(s))
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// The 20-byte hash.
        /// </summary>
        public static byte[] SHA1HashBytesForUTF8String(string s)
        {
            return SHA1.HashData(Encoding.UTF8.GetBytes(s ?? ""));
        }
    }
}
