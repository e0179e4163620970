/*
 * Supplies the two hash-based operations of user-based security on top of a hash algorithm that a
 * subclass chooses: a truncated HMAC for message authentication, and a password-to-key routine
 * that localizes a password to one engine ID. Subclasses only supply the two sizes and factories
 * for the plain hash and HMAC objects, and the shared logic reads them through the public
 * properties. A new hash or HMAC object is created on every call, so an instance holds no state
 * between calls.
 */
using System;
using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>Provides Digest functions as an abstract class.</summary>
    public abstract class Digest : IDigest
    {
        /// <summary>To be overridden      </summary>
        protected abstract int _HmacDigestSize { get; }

        /// <summary>To be overridden.</summary>
        protected abstract int _DigestSize { get; }

        /// <summary>To be overridden.</summary>
        /// <returns>To be overridden.</returns>
        protected abstract HashAlgorithm CreateAlgorithm();

        /// <summary>To be overridden.</summary>
        /// <param name="key">To be overridden.</param>
        /// <returns>To be overridden.</returns>
        protected abstract HMAC CreateHMAC(byte[] key);

        /// <summary>To be overridden.</summary>
        protected virtual int IterationCount { get { return (int)Math.Pow(2, 20); } }

        /// <summary>Gets the length of the digest in the Hmac calculator.</summary>
        public int HmacDigestSize { get { return this._HmacDigestSize; } }

        /// <summary>Gets the length of the digest.</summary>
        public int DigestSize { get { return this._DigestSize; } }

        /// <summary>Gets the length of the data processed by Digest's algorithm at one time.</summary>
        public int BlockSize { get { return 64; } }

        /// <summary>Calculates the HMAC using the link key and entity ID of the IDigest subclass.</summary>
        /// <param name="i_key">Key for performing authentication.</param>
        /// <param name="i_destination">The target value.</param>
        /// <returns>Hmac.</returns>
        public byte[] HmacDigest(byte[] i_key, byte[] i_destination)
        {
            // The HMAC is keyed with the localized key and run over the whole input as one final
            // block, after which its Hash holds the full-length result.
            HMAC hmac = this.CreateHMAC(i_key);
            hmac.TransformFinalBlock(i_destination, 0, i_destination.Length);

            byte[] hmacDigest = new byte[this.HmacDigestSize];
            // Only the first HmacDigestSize bytes are kept, so for MD5 the 16-byte HMAC is cut to
            // 12 bytes and for SHA-256 the 32-byte HMAC is cut to 24.
            for (int i = 0; i < this.HmacDigestSize; ++i)
            {
                hmacDigest[i] = hmac.Hash[i];
            }

            return hmacDigest;
        }

        /// <summary>Generate a key for authentication.</summary>
        /// <param name="i_password">The Password.</param>
        /// <param name="i_engineId">The key to the counterpart equipment.</param>
        /// <returns>Key.</returns>
        /// <remarks><see href="https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.6" />.</remarks>
        public byte[] PasswordToKey(byte[] i_password, byte[] i_engineId)
        {
            int passwordLength = i_password.Length;
            int engineIdLength = i_engineId.Length;

            // The buffer first holds 64-byte slices of the password and later ku, the engine ID
            // and ku again. Its size of two digests plus 32 therefore fits engine IDs of up to 32
            // bytes; for MD5 that is 16+16+32 = 64 bytes.
            byte[] buffer = new byte[this.DigestSize + this.DigestSize + 32];
            int passwordIndex = 0;
            int count = 0;

            byte[] firstDigest = new byte[this.BlockSize];
            HashAlgorithm firstAlgorithm = this.CreateAlgorithm();
            firstAlgorithm.Initialize();
            // The password is repeated end to end until IterationCount bytes, 1048576 by default,
            // have been hashed in 64-byte blocks, which is 16384 blocks. passwordIndex carries on
            // across blocks, so the repetition never restarts mid-stream. A zero-length password
            // would make the modulo divide by zero.
            for (; count < this.IterationCount; count += this.BlockSize)
            {
                for (int i = 0; i < this.BlockSize; ++i)
                {
                    // Example: with password bytes abc, the first 64-byte block runs abcabc… and
                    // ends on a, because 63 mod 3 is 0, and the second block starts with b.
                    buffer[i] = i_password[passwordIndex++ % passwordLength];
                }

                firstAlgorithm.TransformBlock(buffer, 0, this.BlockSize, firstDigest, 0);
            }
            // An empty final block closes the hash, so Hash becomes the digest of the whole
            // expanded password, the intermediate key ku.
            firstAlgorithm.TransformFinalBlock(buffer, 0, 0);
            byte[] ku = (byte[])firstAlgorithm.Hash.Clone();

            // Embed ku in the head of the buffer.
            for (int i = 0; i < this.DigestSize; ++i)
            {
                buffer[i] = ku[i];
            }
            // Embed i_engineId after ku of Buffer.
            for (int i = 0; i < engineIdLength; ++i)
            {
                buffer[this.DigestSize + i] = i_engineId[i];
            }
            // Embed ku after i_engineId in Buffer.
            for (int i = 0; i < this.DigestSize; ++i)
            {
                buffer[this.DigestSize + engineIdLength + i] = ku[i];
            }

            // Calculate the hash value of Buffer.
            var secondAlgorithm = this.CreateAlgorithm();
            secondAlgorithm.Initialize();
            // Only the first 2×DigestSize+engineIdLength bytes are hashed, so leftover password
            // bytes at the end of the buffer never enter the result; for MD5 with a 12-byte engine
            // ID that is 44 bytes. The returned localized key is DigestSize bytes long.
            secondAlgorithm.ComputeHash(buffer, 0, this.DigestSize + this.DigestSize + engineIdLength);
            return (byte[])secondAlgorithm.Hash.Clone();
        }
    }
}
