/*
 * Implements DES in CBC mode for SNMPv3 user-based privacy. CreateSalt hands out eight-byte salts,
 * and Encrypt and Decrypt derive both the DES key and the IV from a localized privacy key plus
 * that salt. The key is the first eight bytes of the localized key, and the IV is its next eight
 * bytes XORed with the salt, so Decrypt must be given the same salt that Encrypt used. Salt state
 * is static and guarded by one lock, so all instances in the process draw from a single counter.
 */
using System;
using System.Security.Cryptography;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Cryptography
{
    /// <summary>Provide CBC_DES-specialized functions for Cryptography.</summary>
    public class CbcDes : ICryptography
    {
        /// <summary>Expected value of password length.</summary>
        private const int REQUIRED_LOCALPRIVACYPASSWORD_LENGTH = /*Reference: https://tools.ietf.org/html/rfc3414#section-2.3.1 */16;

        /// <summary>Offset to Pre_IV of localPrivacyPassword.</summary>
        private const int PREIVOFFSET_IN_LOCALPRIVACYPASSWORD = /*Reference: https://tools.ietf.org/html/rfc3414#section-8.1.1.2 */8;

        /// <summary>synchronous object.</summary>
        private static object sync = new object();

        /// <summary>Salt length.</summary>
        private const int SALT_LENGTH = /*Reference: https://tools.ietf.org/html/rfc3414#section-8.1.1.2 */8;

        /// <summary>Encryption key length.</summary>
        private const int KEY_LENGTH = /*Reference: https://tools.ietf.org/html/rfc3414#section-8.3.1.1 */8;

        /// <summary>Initial vector length.</summary>
        private const int IV_LENGTH = 8;

        /// <summary>Scattered value.</summary>
        private static uint m_salt = 0u;

        /// <summary>Upper four octets of the salt.</summary>
        private static byte[] m_upper4Octets = new byte[4];

        /// <inheritdoc/>
        public int SaltLength { get { return SALT_LENGTH; } }

        /// <inheritdoc/>
        public byte[] CreateSalt()
        {
            byte[] salt = new byte[SALT_LENGTH];

            // The lock covers the seeding, the counter update and the copying of both halves, so
            // concurrent callers each read a consistent counter value together with its upper
            // part.
            lock (sync)
            {
                // A counter of zero means no salt has been issued yet: the lower half is seeded
                // from random bytes and the upper four octets are drawn and kept for later salts.
                // Otherwise the counter increments, and at uint.MaxValue it wraps to 1 rather than
                // 0, because 0 would trigger seeding again.
                if (0 == m_salt)
                {
                    byte[] randomSourceForLower4Octets = new byte[4];
                    RandomNumberGenerator.Create().GetBytes(randomSourceForLower4Octets);
                    m_salt = BitConverter.ToUInt32(randomSourceForLower4Octets, 0);
                    RandomNumberGenerator.Create().GetBytes(m_upper4Octets);
                }
                //Reference: https://tools.ietf.org/html/rfc3414#section-8.1.1.2 
                else if (uint.MaxValue <= m_salt) { m_salt = 1; }
                else { m_salt++; }
                // Bytes 0-3 are the random upper part and bytes 4-7 are the counter in the byte
                // order BitConverter uses on this machine; e.g. counter 1 on a little-endian
                // machine puts 01 00 00 00 in bytes 4-7.
                Buffer.BlockCopy(m_upper4Octets, 0, salt, 0, m_upper4Octets.Length);
                byte[] lower4Octets = BitConverter.GetBytes(m_salt);
                Buffer.BlockCopy(lower4Octets, 0, salt, salt.Length - lower4Octets.Length, lower4Octets.Length);
            }

            return salt;
        }

        /// <inheritdoc/>
        public byte[] Encrypt(
            byte[] i_source,
            byte[] i_localPrivacyPassword,
            int i_engineBoots,
            int i_engineTime,
            byte[] i_salt)
        {
            if (null == i_source) { throw new ArgumentNullException(); }
            if (null == i_localPrivacyPassword) { throw new ArgumentNullException(); }
            // At least 16 bytes are needed because the key uses bytes 0-7 and the pre-IV uses
            // bytes 8-15; any further bytes are ignored.
            if (i_localPrivacyPassword.Length < REQUIRED_LOCALPRIVACYPASSWORD_LENGTH) { throw new ArgumentException(); }
            if (null == i_salt) { throw new ArgumentNullException(); }
            // The salt must be exactly eight bytes, one for each IV byte.
            if (SALT_LENGTH != i_salt.Length) { throw new ArgumentException(); }

            // A new DES object is made on each call, so the key and IV set here never carry over
            // to another call.
            var cryptography = DES.Create();
            cryptography.Mode = CipherMode.CBC;
            // Zero padding rounds the input up to the eight-byte DES block; e.g. a 13-byte scoped
            // PDU encrypts to 16 bytes, and input that is already a multiple of 8 gains no extra
            // block.
            cryptography.Padding = PaddingMode.Zeros;
            cryptography.Key = this.createSecretKey(i_localPrivacyPassword);
            cryptography.IV = this.createInitialVector(i_localPrivacyPassword, i_salt);

            return cryptography.CreateEncryptor().TransformFinalBlock(i_source, 0, i_source.Length);
        }

        /// <inheritdoc/>
        public byte[] Decrypt(
            byte[] i_source,
            byte[] i_localPrivacyPassword,
            int i_engineBoots,
            int i_engineTime,
            byte[] i_salt)
        {
            if (null == i_source) { throw new ArgumentNullException(); }
            if (null == i_localPrivacyPassword) { throw new ArgumentNullException(); }
            if (i_localPrivacyPassword.Length < REQUIRED_LOCALPRIVACYPASSWORD_LENGTH) { throw new ArgumentException(); }
            if (null == i_salt) { throw new ArgumentNullException(); }
            if (SALT_LENGTH != i_salt.Length) { throw new ArgumentException(); }

            // Mirrors Encrypt with the same mode, padding and derivation, so with the same
            // localized key and salt the DES key and IV match those used for encryption.
            var cryptography = DES.Create();
            cryptography.Mode = CipherMode.CBC;
            cryptography.Padding = PaddingMode.Zeros;
            cryptography.Key = this.createSecretKey(i_localPrivacyPassword);
            cryptography.IV = this.createInitialVector(i_localPrivacyPassword, i_salt);

            return cryptography.CreateDecryptor().TransformFinalBlock(i_source, 0, i_source.Length);
        }

        /// <summary>Create an encryption key.</summary>
        /// <param name="i_localPrivacyPassword">Password to create initial vector.</param>
        /// <returns>Key of Encrypt.</returns>
        /// <remarks><see href="https://tools.ietf.org/html/rfc3414#section-8.3.1.1" /></remarks>
        private byte[] createSecretKey(byte[] i_localPrivacyPassword)
        {
            // Copies bytes 0-7 of the localized privacy key, giving the eight-byte key that DES
            // takes.
            byte[] secretKey = new byte[KEY_LENGTH];
            for (int i = 0; i < secretKey.Length; ++i)
            {
                secretKey[i] = i_localPrivacyPassword[i];
            }

            return secretKey;
        }

        /// <summary>Create an initial vector.</summary>
        /// <param name="i_localPrivacyPassword">The password for encryption.</param>
        /// <param name="i_salt">Scattered data.</param>
        /// <returns>Initial vector.</returns>
        private byte[] createInitialVector(byte[] i_localPrivacyPassword, byte[] i_salt)
        {
            // Each IV byte is localized-key byte i+8 XOR salt byte i; e.g. 0x12 XOR 0x34 gives
            // 0x26. A different salt per message therefore gives a different IV under the same
            // key.
            byte[] initialVectorPreIV = new byte[IV_LENGTH];
            for (int i = 0; i < IV_LENGTH; ++i)
            {
                initialVectorPreIV[i] = (byte)(i_localPrivacyPassword[i + PREIVOFFSET_IN_LOCALPRIVACYPASSWORD] ^ i_salt[i]);
            }

            return initialVectorPreIV;
        }
    }
}
