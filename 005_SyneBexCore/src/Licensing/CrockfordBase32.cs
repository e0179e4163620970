using System;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Crockford Base32: 32 symbols chosen so that none of them is ambiguous with another.
    /// </summary>
    /// <remarks>
    /// Crockford omits I, L, O and U because they are easily confused with digits and other letters.
    /// Each symbol carries five bits, assigned most significant first.
    /// </remarks>
    public static class CrockfordBase32
    {
        /// <summary>The 32 symbols in value order.</summary>
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Folds a string to canonical upper case <see cref="Alphabet"/> symbols.
        /// </summary>
        /// <remarks>
        /// Upper-cases, drops hyphens and spaces (so a grouped key folds identically), and accepts the
        /// look-alikes as input: I and L are read as 1, O as 0.
        /// </remarks>
        /// <param name="text">The text to fold.</param>
        public static string Fold(string text)
        {
            // A null input folds to an empty string rather than throwing, so length checks
            // downstream reject it quietly.
            if (text == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Upper-casing comes first, so the look-alike mapping below also catches i, l and
                // o.
                char c = char.ToUpperInvariant(text[i]);
                // Hyphens and spaces are grouping only; dropping them lets "ABCD-EFGH" and "abcd
                // efgh" fold to the same string.
                if (c == '-' || c == ' ')
                {
                    continue;
                }

                if (c == 'I' || c == 'L')
                {
                    sb.Append('1');
                }
                else if (c == 'O')
                {
                    sb.Append('0');
                }
                else
                {
                    // Other characters pass through unchanged, including ones outside the alphabet
                    // (U, punctuation). The caller must reject them, as TryDecode does with
                    // IndexOf.
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes the leading <paramref name="bitCount"/> bits of <paramref name="data"/>, MSB first.
        /// </summary>
        /// <param name="data">The bytes to encode.</param>
        /// <param name="bitCount">How many bits to encode; must be a multiple of five.</param>
        public static string Encode(byte[] data, int bitCount)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Only whole five-bit symbols are encoded. For example, 60 bits give exactly 12
            // symbols and 62 bits are refused.
            if (bitCount < 0 || bitCount % 5 != 0)
            {
                throw new ArgumentException("Bit count must be a non-negative multiple of five.", "bitCount");
            }

            // The leading bitCount bits must exist. For example, 60 bits need at least 8 bytes,
            // since 7 bytes hold only 56.
            if (bitCount > data.Length * 8)
            {
                throw new ArgumentException("Bit count exceeds the data supplied.", "bitCount");
            }

            StringBuilder sb = new StringBuilder(bitCount / 5);
            for (int bit = 0; bit < bitCount; bit += 5)
            {
                // Each symbol takes the next five bits, MSB first. Bit 0 is the top bit of
                // data[0].
                sb.Append(Alphabet[ReadBits(data, bit, 5)]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decodes into exactly enough bytes to hold <paramref name="bitCount"/> bits, MSB first.
        /// </summary>
        /// <remarks>
        /// Returns false for anything that does not fold to exactly that many symbols of the alphabet,
        /// rather than throwing, so mistyped text fails quietly.
        /// </remarks>
        public static bool TryDecode(string text, int bitCount, out byte[] data)
        {
            data = null;
            // The same five-bit rule as Encode, but reported as false so mistyped text never
            // throws.
            if (bitCount < 0 || bitCount % 5 != 0)
            {
                return false;
            }

            string folded = Fold(text);
            // The symbol count must match exactly. For 60 bits, 12 symbols are required, and 11 or
            // 13 are rejected.
            if (folded.Length != bitCount / 5)
            {
                return false;
            }

            // This rounds up to whole bytes. For example, 60 bits need (60+7)/8 = 8 bytes, and the
            // last 4 bits stay zero.
            byte[] bytes = new byte[(bitCount + 7) / 8];
            for (int i = 0; i < folded.Length; i++)
            {
                // Any character left after folding that is not in the alphabet (such as U or
                // punctuation) returns -1 and fails the decode.
                int value = Alphabet.IndexOf(folded[i]);
                if (value < 0)
                {
                    return false;
                }

                // WriteBits only ORs bits in, so it relies on the freshly zeroed array.
                WriteBits(bytes, i * 5, 5, value);
            }

            // data is set only on success; on every false path it stays null.
            data = bytes;
            return true;
        }

        /// <summary>
        /// Reads <paramref name="count"/> bits starting at <paramref name="offset"/>, MSB first.
        /// </summary>
        private static int ReadBits(byte[] data, int offset, int count)
        {
            int result = 0;
            for (int i = 0; i < count; i++)
            {
                int abs = offset + i;
                // abs/8 selects the byte and 7-(abs%8) the bit inside it, counting from the most
                // significant bit.
                int bit = (data[abs / 8] >> (7 - (abs % 8))) & 1;
                result = (result << 1) | bit;
            }

            return result;
        }

        /// <summary>
        /// Writes the low <paramref name="count"/> bits of <paramref name="value"/> at
        /// <paramref name="offset"/>, MSB first.
        /// </summary>
        private static void WriteBits(byte[] data, int offset, int count, int value)
        {
            for (int i = 0; i < count; i++)
            {
                // Only set bits are written; zero bits leave the target untouched, which is
                // correct only when the target starts zeroed.
                if (((value >> (count - 1 - i)) & 1) != 0)
                {
                    int abs = offset + i;
                    data[abs / 8] |= (byte)(1 << (7 - (abs % 8)));
                }
            }
        }
    }
}
