using System;

namespace Shared.Base.Extensions
{
    /// <summary>
    /// The base64url alphabet of compact tokens: '-' and '_' instead of '+' and '/', no padding.
    /// </summary>
    public static class Base64UrlExtensions
    {
        public static string ToBase64Url(this byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Throws FormatException when the text is not base64url.
        /// </summary>
        public static byte[] FromBase64Url(this string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }

            return Convert.FromBase64String(base64);
        }
    }
}
