using System;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Crockford's base 32 alphabet and the codec built on it.
    ///
    /// The alphabet runs ZERO at 0 and Z at 31 and leaves out the letters people misread: I, L and O go, and U goes for good measure.
    /// Output is upper case and ungrouped (the display layer does the grouping), and the decoder reads lower case, ignores hyphens
    /// and spaces, and reads I, L and O as what they look like rather than what they are.
    /// </summary>
    public static class CrockfordBase32
    {
        /// <summary>The 32 characters, in value order.</summary>
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Upper-cases, drops the hyphens and spaces a display will have put in, and maps the look-alikes: I and L read as one,
        /// O reads as zero. Returns what is left of the text, even if some of it falls outside the alphabet; deciding
        /// that is the job of <see cref="TryDecode"/>.
        /// </summary>
        public static string Fold(string text)
        {
            // A null input folds to an empty string, which TryDecode then refuses on length unless
            // the bit count is zero.
            if (text == null) return string.Empty;

            StringBuilder folded = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // The text is upper-cased before the look-alike mapping, so a lower-case i, l or o
                // folds the same as its capital.
                char c = char.ToUpperInvariant(text[i]);
                if (c == '-' || c == ' ') continue;
                // U is not mapped and stays as it is, so TryDecode refuses it.
                if (c == 'I' || c == 'L') c = '1';
                else if (c == 'O') c = '0';
                folded.Append(c);
            }
            return folded.ToString();
        }

        /// <summary>Encodes <paramref name="bitCount"/> bits of <paramref name="data"/> (most significant bit first) as base 32, the count of characters being <paramref name="bitCount"/>/5.</summary>
        public static string Encode(byte[] data, int bitCount)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Each character carries exactly five bits, so only multiples of five map to a whole
            // number of characters.
            if (bitCount < 0 || bitCount % 5 != 0) throw new ArgumentException("Bit count must be a non-negative multiple of five.", "bitCount");
            // ReadBits would index past the end of the array if more bits were asked for than the
            // data holds.
            if (bitCount > data.Length * 8) throw new ArgumentException("Bit count exceeds the data supplied.", "bitCount");

            int characters = bitCount / 5;
            StringBuilder result = new StringBuilder(characters);
            for (int i = 0; i < characters; i++)
            {
                // Example: for bitCount 60, the 12 characters read bits 0-4, 5-9 and so on up to
                // 55-59.
                result.Append(Alphabet[ReadBits(data, i * 5, 5)]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Decodes text into exactly <paramref name="bitCount"/> bits (the text must work out to bitCount/5 characters).
        /// The bits the text supplies fill the front of the buffer, most significant first; any padding bits in the last byte are zero.
        /// </summary>
        public static bool TryDecode(string text, int bitCount, out byte[] data)
        {
            data = null;
            if (bitCount < 0 || bitCount % 5 != 0) return false;

            string folded = Fold(text);
            // The length is checked after folding, so hyphens and spaces do not count towards it.
            if (folded.Length != bitCount / 5) return false;

            // A fresh zeroed buffer is required, because WriteBits only sets bits and never clears
            // them. For 60 bits it is 8 bytes, with the last 4 bits left zero.
            byte[] buffer = new byte[(bitCount + 7) / 8];
            for (int i = 0; i < folded.Length; i++)
            {
                int value = Alphabet.IndexOf(folded[i]);
                // Any character outside the alphabet, such as an unmapped U or punctuation,
                // rejects the whole text and leaves data null.
                if (value < 0) return false;
                WriteBits(buffer, i * 5, 5, value);
            }
            data = buffer;
            return true;
        }

        private static int ReadBits(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = offset + i;
                // Bit 0 is the most significant bit of byte 0, so bit 9 is the second-highest bit
                // of byte 1.
                int b = (data[bit / 8] >> (7 - bit % 8)) & 1;
                value = (value << 1) | b;
            }
            return value;
        }

        private static void WriteBits(byte[] data, int offset, int count, int value)
        {
            for (int i = 0; i < count; i++)
            {
                // The value's bits are taken from the top down, to match the order ReadBits reads
                // them in.
                if (((value >> (count - 1 - i)) & 1) != 0)
                {
                    int bit = offset + i;
                    data[bit / 8] |= (byte)(1 << (7 - bit % 8));
                }
            }
        }
    }
}
