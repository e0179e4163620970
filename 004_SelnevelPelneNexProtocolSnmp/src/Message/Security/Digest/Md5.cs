using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>Provides MD5-specialized functions for Digest.</summary>
    public class Md5 : Digest
    {
        /// <inheritdoc/>
        protected override int _HmacDigestSize => /*Reference: http://tools.ietf.org/html/rfc3414#section-6.3.2 */12;

        /// <inheritdoc/>
        protected override int _DigestSize => /*Reference: https://tools.ietf.org/html/rfc1321#section-3.5 */16;

        /// <inheritdoc/>
        protected override HashAlgorithm CreateAlgorithm() { return MD5.Create(); }

        /// <inheritdoc/>
        protected override HMAC CreateHMAC(byte[] key) { return new HMACMD5(key); }
    }
}
