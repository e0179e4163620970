using System;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The short identifier of one Windows installation, which the administrator reads out for activation.
    /// </summary>
    /// <remarks>
    /// The Windows <c>MachineGuid</c> is HMAC'd with a per-build machine salt; the leading 50 bits of
    /// the result plus 10 check bits make 60 bits, exactly 12 Crockford Base32 symbols. The check bits
    /// let a mistyped identifier be recognised.
    /// </remarks>
    public static class InstallationId
    {
        /// <summary>The visible prefix; removed again when an identifier is normalised.</summary>
        private const string Prefix = "JALNOLIO";

        /// <summary>
        /// This prefix separates the identifier HMAC input from other hashes made with the same
        /// salt. Changing it changes every installation identifier.
        /// </summary>
        private const string DomainSeparator = "JALNOLIO-ID-V1|";

        /// <summary>Bits of machine-derived identifier, before the check bits.</summary>
        private const int IdBits = 50;

        /// <summary>Bits of check, so the whole identifier (60) is exactly 12 Crockford quanta.</summary>
        private const int CheckBits = 10;

        /// <summary>Total bits, exactly 12 quanta, so the encoding carries no partial quantum.</summary>
        private const int TotalBits = 60;

        /// <summary>
        /// Derives the installation identifier for a Windows installation.
        /// </summary>
        /// <param name="machineGuid">The Windows <c>MachineGuid</c>.</param>
        /// <param name="machineSalt">
        /// The per-build salt (<see cref="LicenceSalts.MachineSalt"/>).
        /// </param>
        /// <returns>The identifier in its uppercase grouped form.</returns>
        public static string Derive(string machineGuid, byte[] machineSalt)
        {
            if (machineGuid == null)
            {
                throw new ArgumentNullException("machineGuid");
            }

            if (machineSalt == null)
            {
                throw new ArgumentNullException("machineSalt");
            }

            byte[] digest;
            // The per-build machine salt is the HMAC key. A different salt gives a different
            // identifier for the same machine.
            using (HMACSHA256 hmac = new HMACSHA256(machineSalt))
            {
                // The GUID is upper-cased so that case differences in the registry value do not
                // change the identifier. ASCII suffices because a GUID string is hex and hyphens.
                byte[] message = Encoding.ASCII.GetBytes(DomainSeparator + machineGuid.ToUpperInvariant());
                digest = hmac.ComputeHash(message);
            }

            // The first 50 bits become 7 bytes, with the low 6 bits of the last byte cleared.
            byte[] idBytes = TakeBits(digest, IdBits);
            int check = CheckBitsFor(idBytes);

            // This is 8 bytes, enough for all 60 bits. The identifier occupies bits 0-49, the
            // check bits 50-59, and the trailing 4 bits stay zero.
            byte[] whole = new byte[8];
            Array.Copy(idBytes, whole, idBytes.Length);
            // The 10 check bits start right after bit 49. Writing them before the 50 identifier
            // bits are in place would not matter, because WriteBits only ORs into zeroed space.
            WriteBits(whole, IdBits, CheckBits, check);

            // The 12 symbols are grouped as prefix plus 4-4-4 for display.
            return Format(CrockfordBase32.Encode(whole, TotalBits));
        }

        /// <summary>
        /// Reports whether a typed identifier is structurally correct.
        /// </summary>
        public static bool IsValid(string id)
        {
            byte[] whole;
            // The prefix and separators are removed first, so both the bare 12 symbols and the
            // displayed form are accepted.
            if (!CrockfordBase32.TryDecode(StripPrefix(id), TotalBits, out whole))
            {
                return false;
            }

            // The check bits are recomputed from the identifier bits and compared with bits 50-59.
            // Most single-symbol typos change one side and fail.
            return CheckBitsFor(TakeBits(whole, IdBits)) == ReadBits(whole, IdBits, CheckBits);
        }

        /// <summary>
        /// Normalises a typed identifier to uppercase with no prefix and no separators. Crockford's
        /// look-alike acceptance (I/L as 1, O as 0) is applied by <see cref="CrockfordBase32.Fold"/>.
        /// </summary>
        public static string Normalize(string id)
        {
            if (id == null)
            {
                return string.Empty;
            }

            // This is the form LicenceKey and the guard hash, so any change here changes every key
            // and guard derived from it.
            return CrockfordBase32.Fold(StripPrefix(id));
        }

        /// <summary>
        /// Formats a 12-character body with the prefix and three hyphen-groups for display; any other
        /// input is returned unchanged.
        /// </summary>
        public static string Format(string body)
        {
            // Only a 12-symbol body is decorated; anything else, including null, is returned as it
            // came.
            if (body == null || body.Length != 12)
            {
                return body;
            }

            return Prefix + "-" + body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8, 4);
        }

        /// <summary>
        /// Removes separators and the optional prefix.
        /// </summary>
        private static string StripPrefix(string id)
        {
            if (id == null)
            {
                return string.Empty;
            }

            // Separators are removed before the prefix test, so a prefix written with a hyphen or
            // space inside it is still recognised.
            string s = id.ToUpperInvariant().Replace("-", string.Empty).Replace(" ", string.Empty);
            // Without the prefix the text is returned as is, which makes the prefix optional when
            // typing.
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return s;
            }

            return s.Substring(Prefix.Length);
        }

        /// <summary>
        /// The 10 check bits: the leading 10 bits of SHA-256 over the identifier bytes.
        /// </summary>
        private static int CheckBitsFor(byte[] idBytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The check bits are the top 10 bits of the SHA-256 of the 7 identifier bytes,
                // which gives a value in 0..1023.
                return ReadBits(sha.ComputeHash(idBytes), 0, CheckBits);
            }
        }

        /// <summary>
        /// Takes the first <paramref name="bitCount"/> bits of <paramref name="source"/>, padding the
        /// final byte with zero.
        /// </summary>
        private static byte[] TakeBits(byte[] source, int bitCount)
        {
            byte[] bytes = new byte[(bitCount + 7) / 8];
            // This copies 7 bytes for 50 bits. The source must be at least that long; the 32-byte
            // digest always is.
            Array.Copy(source, bytes, bytes.Length);

            int spare = bitCount % 8;
            if (spare != 0)
            {
                // For 50 bits, spare is 2, so the mask is 0xC0. It keeps the top 2 bits of byte 6
                // and clears the rest, so stray digest bits do not leak into the check.
                bytes[bytes.Length - 1] &= (byte)(0xFF << (8 - spare));
            }

            return bytes;
        }

        /// <summary>Reads <paramref name="count"/> bits starting at <paramref name="offset"/>, MSB first.</summary>
        private static int ReadBits(byte[] data, int offset, int count)
        {
            int result = 0;
            for (int i = 0; i < count; i++)
            {
                int abs = offset + i;
                int bit = (data[abs / 8] >> (7 - (abs % 8))) & 1;
                result = (result << 1) | bit;
            }

            return result;
        }

        /// <summary>Writes the low <paramref name="count"/> bits of <paramref name="value"/> at
        /// <paramref name="offset"/>, MSB first.</summary>
        private static void WriteBits(byte[] data, int offset, int count, int value)
        {
            for (int i = 0; i < count; i++)
            {
                if (((value >> (count - 1 - i)) & 1) != 0)
                {
                    int abs = offset + i;
                    data[abs / 8] |= (byte)(1 << (7 - (abs % 8)));
                }
            }
        }
    }
}
