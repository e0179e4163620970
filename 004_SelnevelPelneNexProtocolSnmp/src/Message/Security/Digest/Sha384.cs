using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>Provides SHA-384-specialized functions for Digest.</summary>
    public class Sha384 : Digest
    {
        /// <inheritdoc/>
        protected override int _HmacDigestSize => /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.4 */32;

        /// <inheritdoc/>
        protected override int _DigestSize => /*Reference: https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.180-4.pdf#page=13 */48;

        /// <inheritdoc/>
        protected override HashAlgorithm CreateAlgorithm() { return SHA384.Create(); }

        /// <inheritdoc/>
        protected override HMAC CreateHMAC(byte[] key) { return new HMACSHA384(key); }
    }
}
