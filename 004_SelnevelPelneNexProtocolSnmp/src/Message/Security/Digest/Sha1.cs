using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>Provides SHA-1-specialized functions for Digest.</summary>
    public class Sha1 : Digest
    {
        /// <inheritdoc/>
        protected override int _HmacDigestSize => /*Reference: http://tools.ietf.org/html/rfc3414#section-6.3.2 */12;

        /// <inheritdoc/>
        protected override int _DigestSize => /*Reference: https://www.w3.org/PICS/DSig/SHA1_1_0.html#SECTION00030000000000000000 */20;

        /// <inheritdoc/>
        protected override HashAlgorithm CreateAlgorithm() { return SHA1.Create(); }

        /// <inheritdoc/>
        protected override HMAC CreateHMAC(byte[] key) { return new HMACSHA1(key); }
    }
}
