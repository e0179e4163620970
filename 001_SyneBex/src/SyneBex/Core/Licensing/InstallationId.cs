using System;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The installation ID a licence key is bound to.
    ///
    /// Printed as "JALNOLIO-" plus 12 characters of Crockford base 32 in three hyphen-separated groups of four.
    /// Its hyphens are part of the display, not the content, and the prefix is not part of the value either.
    /// Internally the 60-bit value is 50 bits of ID followed by 10 bits of check, which is how an ID that was
    /// typed in by hand is recognised:
    ///
    ///     message  byte[]      = ASCII(domainSeparator ++ machineGuid.ToUpperInvariant())
    ///     digest   32 bytes    = HMAC-SHA256(key: machineSalt, message)
    ///     idValue  50 bits     = first 50 bits of digest (MSB first)
    ///     checkValue 10 bits   = first 10 bits of SHA256(idValue, packed into 7 bytes, most significant bit first)
    /// </summary>
    public static class InstallationId
    {
        private const string Prefix = "JALNOLIO";
        private const string DomainSeparator = "JALNOLIO-ID-V1|";
        private const int IdBits = 50;
        private const int CheckBits = 10;
        /// <summary>
        /// 60 bits is 12 base-32 characters, the length that Format and TryDecode expect.
        /// </summary>
        private const int TotalBits = IdBits + CheckBits;

        /// <summary>Derives the 60 bit installation ID for a machine. Every part of it is required, and a different salt yields a different ID for the same Windows MachineGuid.</summary>
        public static string Derive(string machineGuid, byte[] machineSalt)
        {
            if (machineGuid == null) throw new ArgumentNullException("machineGuid");
            if (machineSalt == null) throw new ArgumentNullException("machineSalt");

            byte[] digest;
            using (HMACSHA256 hmac = new HMACSHA256(machineSalt))
            {
                // The GUID is upper-cased, so registry case does not change the ID. The domain
                // separator keeps this HMAC apart from the other uses of the same salt.
                byte[] message = Encoding.ASCII.GetBytes(DomainSeparator + machineGuid.ToUpperInvariant());
                digest = hmac.ComputeHash(message);
            }

            // TakeBits zeroes the last 6 bits of byte 6, so the check is computed over the same 7
            // bytes that IsValid rebuilds from the decoded text.
            byte[] idValue = TakeBits(digest, IdBits);
            int check = CheckBitsFor(idValue);

            // The packed value is 8 bytes: 50 ID bits followed by 10 check bits, with the final 4
            // bits zero.
            byte[] packed = new byte[(TotalBits + 7) / 8];
            Array.Copy(idValue, packed, idValue.Length);
            // WriteBits only ORs bits in, which is correct here because bits 50-59 of packed are
            // still zero after the copy.
            WriteBits(packed, IdBits, CheckBits, check);

            return Format(CrockfordBase32.Encode(packed, TotalBits));
        }

        /// <summary>True when the 10 check bits of the ID agree with its 50 ID bits, which is all that can be verified without the machine salt.</summary>
        public static bool IsValid(string id)
        {
            byte[] packed;
            // The prefix is stripped before decoding, because "JALNOLIO" contains an O and an
            // unmapped letter that would otherwise break the fold.
            if (!CrockfordBase32.TryDecode(StripPrefix(id), TotalBits, out packed)) return false;

            // Only the check is verified. A well-formed ID from another machine still passes.
            return CheckBitsFor(TakeBits(packed, IdBits)) == ReadBits(packed, IdBits, CheckBits);
        }

        /// <summary>The ID in its comparable form: upper-cased Crockford letters, no prefix, no hyphens.</summary>
        public static string Normalize(string id)
        {
            // Any text is accepted, including invalid text, so a malformed ID normalizes to
            // whatever folding leaves of it.
            if (id == null) return string.Empty;
            return CrockfordBase32.Fold(StripPrefix(id));
        }

        /// <summary>Groups 12 characters of base 32 as JALNOLIO-XXXX-XXXX-XXXX; any other number of characters is returned unchanged.</summary>
        public static string Format(string body)
        {
            // Only an exact 12-character body is grouped. Other input passes through, so a caller
            // can display unvalidated text.
            if (body == null || body.Length != TotalBits / 5) return body;
            return Prefix + "-" + body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8, 4);
        }

        private static string StripPrefix(string id)
        {
            if (id == null) return string.Empty;
            string body = id.ToUpperInvariant().Replace("-", string.Empty).Replace(" ", string.Empty);
            // "JALNOLIO" is removed only when it leads, which happens after hyphens and spaces are
            // gone. Example: "jalnolio-abcd-..." becomes "ABCD...".
            return body.StartsWith(Prefix, StringComparison.Ordinal) ? body.Substring(Prefix.Length) : body;
        }

        /// <summary>SHA256 of the 50 ID bits packed into 7 bytes (MSB of byte 0 first), from whose first 10 bits the check comes; the 6 spare bits of the packed value are zero.</summary>
        private static int CheckBitsFor(byte[] idBytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(idBytes);
                return ReadBits(digest, 0, CheckBits);
            }
        }

        /// <summary>The first <paramref name="bitCount"/> bits of data, with the unused bits of the last byte forced to zero.</summary>
        private static byte[] TakeBits(byte[] source, int bitCount)
        {
            byte[] result = new byte[(bitCount + 7) / 8];
            // The source must hold at least (bitCount+7)/8 bytes, otherwise Array.Copy throws.
            Array.Copy(source, result, result.Length);

            int residue = bitCount % 8;
            if (residue != 0)
            {
                // Example: with 50 bits the residue is 2, so the mask is 0xC0 and only the top two
                // bits of byte 6 survive.
                result[result.Length - 1] &= (byte)(0xFF << (8 - residue));
            }
            return result;
        }

        private static int ReadBits(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = offset + i;
                int b = (data[bit / 8] >> (7 - bit % 8)) & 1;
                value = (value << 1) | b;
            }
            return value;
        }

        private static void WriteBits(byte[] data, int offset, int count, int value)
        {
            for (int i = 0; i < count; i++)
            {
                if (((value >> (count - 1 - i)) & 1) != 0)
                {
                    int bit = offset + i;
                    data[bit / 8] |= (byte)(1 << (7 - bit % 8));
                }
            }
        }
    }
}
