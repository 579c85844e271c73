// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): Base64 of text.
// Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Text;

namespace TuyaSmart.Util
{
    /// <summary>
    /// Base64 of the UTF-8 bytes of a string, and back.
    /// </summary>
    public static class Base64
    {
        public static string EncodeTo64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string DecodeFrom64(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
    }
}
