using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>Provides SHA-512-specialized functions for Digest.</summary>
    public class Sha512 : Digest
    {
        /// <inheritdoc/>
        protected override int _HmacDigestSize => /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.4 */48;

        /// <inheritdoc/>
        protected override int _DigestSize => /*Reference: https://nvlpubs.nist.gov/nistpubs/FIPS/NIST.FIPS.180-4.pdf#page=13 */64;

        /// <inheritdoc/>
        protected override HashAlgorithm CreateAlgorithm() { return SHA512.Create(); }

        /// <inheritdoc/>
        protected override HMAC CreateHMAC(byte[] key) { return new HMACSHA512(key); }
    }
}
