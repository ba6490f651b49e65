// Part of the Controller stand-in: the time-based one-time codes (RFC 6238) of a user's secret, as an authenticator
// app computes them from the otpauth:// address the stand-in hands out: the secret in base32, HMAC-SHA1, 30-second
// steps, 6 digits. The code of the step before or after the current one is taken too.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ControllerStub
{
    public static class Totp
    {
        private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// True when the code is the secret's code of the current time step or of one step either side.
        /// </summary>
        public static bool Matches(string secret, string code)
        {
            if (secret == null || code == null)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            for (var offset = -1; offset <= 1; offset++)
            {
                if (Code(secret, now.AddSeconds(30 * offset)) == code)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The secret's code at that time, as an authenticator app shows it (the tests compute codes with it too).
        /// </summary>
        public static string Code(string secret, DateTimeOffset time)
        {
            var counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
            var hash = HMACSHA1.HashData(FromBase32(secret), counter);
            var value = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF;
            return (value % 1000000).ToString("D6");
        }

        /// <summary>
        /// RFC 4648 base32, either case, padding left out or not.
        /// </summary>
        private static byte[] FromBase32(string text)
        {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.TrimEnd('=').ToUpperInvariant())
            {
                var index = Base32.IndexOf(c);
                if (index < 0)
                {
                    throw new FormatException($"'{c}' is not a base32 character.");
                }

                buffer = (buffer << 5 | index) & 0xFFFF;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }
            return bytes.ToArray();
        }
    }
}
