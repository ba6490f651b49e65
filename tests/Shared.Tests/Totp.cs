using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;

namespace Shared.Tests
{
    /// <summary>
    /// What an authenticator app computes from a base32 seed (RFC 6238: HMAC-SHA1, 30-second steps, 6 digits).
    /// </summary>
    public static class Totp
    {
        public static string Code(string secret, DateTimeOffset time)
        {
            var bits = string.Concat(secret.TrimEnd('=').Select(c =>
                Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(char.ToUpperInvariant(c)), 2).PadLeft(5, '0')));
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
            var hash = HMACSHA1.HashData(key, counter);
            var value = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF;
            return (value % 1000000).ToString("D6");
        }
    }
}
