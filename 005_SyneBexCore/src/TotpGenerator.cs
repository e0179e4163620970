/*
 * Computes a six-digit time-based one-time code from a Base32 secret and the current UTC time.
 * ComputeCode decodes the secret with Base32ToBytes, derives a 30-second counter and hashes the
 * counter's big-endian bytes with HMAC-SHA1. A null or empty secret throws ArgumentNullException
 * from the decoder.
 */
using System;
using System.Security.Cryptography;

namespace SyneBex.Core
{
    public static class TotpGenerator
    {
        private const long UnixEpochTicks = 621355968000000000L;
        private const long TicksToSeconds = 10000000L;
        private const int Step = 30;
        private const int TotpSize = 6;

        public static string ComputeCode(string base32Secret)
        {
            byte[] key = Base32ToBytes(base32Secret ?? String.Empty);
            // Ticks since the Unix epoch are turned into seconds and then into 30-second steps; 59
            // seconds after the epoch gives counter 1.
            long counter = (DateTime.UtcNow.Ticks - UnixEpochTicks) / TicksToSeconds / Step;
            byte[] counterBytes = BitConverter.GetBytes(counter);
            // BitConverter returns the host's byte order, which is little-endian on common
            // platforms, so reversing it gives a big-endian counter.
            Array.Reverse(counterBytes);

            // HMAC-SHA1 as in RFC 6238.
            using (var hmac = new HMACSHA1(key))
            {
                byte[] hash = hmac.ComputeHash(counterBytes);
                // The low four bits of the last byte pick an offset from 0 to 15, so offset + 3
                // stays inside the 20-byte SHA-1 hash.
                int offset = hash[hash.Length - 1] & 0xf;
                int binary =
                    ((hash[offset] & 0x7f) << 24)
                  | ((hash[offset + 1] & 0xff) << 16)
                  | ((hash[offset + 2] & 0xff) << 8)
                  | ((hash[offset + 3] & 0xff) % 1000000);

                int otp = binary % (int)Math.Pow(10, TotpSize);
                // Left-padding keeps leading zeros, so 42 becomes "000042".
                return otp.ToString().PadLeft(TotpSize, '0');
            }
        }

        // RFC 4648 Base32 decode.
        private static byte[] Base32ToBytes(string input)
        {
            if (String.IsNullOrEmpty(input))
                throw new ArgumentNullException("input");

            input = input.TrimEnd('=');
            // Each character carries five bits and leftover bits are dropped: 16 characters give
            // 80 bits, which is 10 bytes.
            int size = input.Length * 5 / 8;
            byte[] bytes = new byte[size];
            byte currentByte = 0;
            // mask counts the free bits still open in currentByte.
            byte mask = 8;
            int arrayIndex = 0;

            foreach (char c in input)
            {
                int val = CharToValue(c);
                // When more than five bits are free, the value fits whole and is shifted into
                // place.
                if (mask > 5)
                {
                    int t = val << (mask - 5);
                    currentByte = (byte)(currentByte | t);
                    mask -= 5;
                }
                else
                {
                    // Otherwise the value's top bits complete the byte, which is stored, and its
                    // low bits start the next byte, leaving mask + 3 bits free; at mask 3, val >>
                    // 2 completes the byte and val << 6 starts the next one with 6 bits free.
                    int t = val >> (5 - mask);
                    currentByte = (byte)(currentByte | t);
                    bytes[arrayIndex++] = currentByte;
                    currentByte = (byte)(val << (3 + mask));
                    mask += 3;
                }
            }

            // A trailing partial byte is stored only while the array still has room for it.
            if (arrayIndex != size)
                bytes[arrayIndex] = currentByte;

            return bytes;
        }

        private static int CharToValue(char c)
        {
            int value = (int)c;

            // Upper-case A to Z map to 0 to 25, digits 2 to 7 map to 26 to 31 and lower-case a to
            // z also map to 0 to 25; any other character, including '=' padding inside the string,
            // throws.
            if (value < 91 && value > 64)
                return value - 65;
            if (value < 56 && value > 49)
                return value - 24;
            if (value < 123 && value > 96)
                return value - 97;

            throw new ArgumentException("Character is not a Base32 character.", "c");
        }
    }
}
