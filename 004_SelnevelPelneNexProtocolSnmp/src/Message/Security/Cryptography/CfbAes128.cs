/*
 * Encrypts and decrypts byte buffers with AES-128 in CFB mode with 128-bit feedback, and hands out
 * 8-byte salts. Encrypt and Decrypt check their arguments the same way, then build a transform
 * whose key is the first 16 bytes of the privacy password and whose IV joins engine boots, engine
 * time and the 8-byte salt. Both return exactly as many bytes as they were given. CreateSalt draws
 * from one static counter shared by every instance under a static lock; the counter is seeded at
 * random on first use and incremented afterwards.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Cryptography
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;

    /// <summary>
    /// 暗号-復号ライブラリ(CFB方式AES-128)。
    /// </summary>
    public class CfbAes128 : ICryptography
    {
        /// <summary>ソルト バイト配列の長さ。</summary>
        private const Int32 SALT_LENGTH = 8;
        /// <summary>必要となるローカル プライバシー パスワードの長さ。</summary>
        private const Int32 REQUIRED_LOCALPRIVACYPASSWORD_LENGTH = 16;
        /// <summary>シークレット キーの長さ。</summary>
        private const Int32 KEY_LENGTH = 16;
        /// <summary>初期化ベクトルの長さ。</summary>
        private const Int32 IV_LENGTH = 16;
        /// <summary>対称アルゴリズムのブロックサイズ。</summary>
        private const Int32 BLOCK_LENGTH = 16;
        /// <summary>フィードバックサイズ。</summary>
        private const Int32 FEEDBACK_LENGTH = 16;
        /// <summary>静的ロック オブジェクト。</summary>
        private static object sync = new Object();
        /// <summary>ソルト バイト配列。</summary>
        private static UInt64 m_salt = 0;

        /// <summary>
        /// ソルト バイト配列の長さのプロパティです。
        /// </summary>
        public Int32 SaltLength
        {
            get
            {
                return SALT_LENGTH;
            }
        }

        /// <summary>
        /// ソルトを要求します。
        /// ローカル プライバシー プロトコルの暗号モジュールは、メッセージの暗号化や復号などを行うプライバシー パラメータの未来のソルトを提供する必要があります。
        /// </summary>
        /// <returns>ソルト バイト配列。</returns>
        public Byte[] CreateSalt()
        {
            // m_salt is static, so all instances and threads share one counter. The lock keeps two
            // callers from reading the same value before either increments it.
            lock (sync)
            {
                Byte[] saltBytes;
                if (m_salt == 0)
                {
                    // On first use the counter is seeded from the cryptographic random generator,
                    // and the eight random bytes become its starting value.
                    saltBytes = new Byte[SALT_LENGTH]; // 0～255で、8バイトの配列 SALT_LENGTH=8
                    RandomNumberGenerator.Create().GetBytes(saltBytes);
                    m_salt = BitConverter.ToUInt64(saltBytes, 0);
                }
                else if (m_salt >= UInt64.MaxValue)
                {
                    // At the top of the range the counter wraps to 1 rather than 0, so the seeding
                    // branch is not entered again.
                    m_salt = 1;
                    saltBytes = BitConverter.GetBytes(m_salt);
                }
                else
                {
                    // Later calls step the counter by one, so successive salts differ. For
                    // example, a counter at 5 returns the bytes for 6.
                    m_salt++;
                    saltBytes = BitConverter.GetBytes(m_salt);
                }
                if (BitConverter.IsLittleEndian == true)
                {
                    // Reversing on little-endian hosts makes the salt big-endian on any host. For
                    // example, a counter of 6 comes back as 00 00 00 00 00 00 00 06.
                    Array.Reverse(saltBytes);
                    return saltBytes;
                }

                return saltBytes;
            }
        }

        /// <summary>
        /// 暗号化を行います。
        /// </summary>
        /// <param name="i_source">暗号化対象の原文。</param>
        /// <param name="i_localPrivacyPassword">暗号キーのソルト。</param>
        /// <param name="i_engineBoots">ローカルの再起動回数。</param>
        /// <param name="i_engineTime">ローカルの再起動からの経過時間。</param>
        /// <param name="i_salt">ソルト。</param>
        /// <returns>暗号文。</returns>
        public Byte[] Encrypt(Byte[] i_source, Byte[] i_localPrivacyPassword, Int32 i_engineBoots, Int32 i_engineTime, Byte[] i_salt)
        {
            // A null source, password or salt throws ArgumentNullException. A password under 16
            // bytes, or a salt that is not exactly 8 bytes, throws ArgumentException. None of
            // these exceptions carries a message, and Decrypt applies the same checks.
            if (i_source == null)
            {
                throw new ArgumentNullException();
            }
            if (i_localPrivacyPassword == null)
            {
                throw new ArgumentNullException();
            }
            if (i_localPrivacyPassword.Length < REQUIRED_LOCALPRIVACYPASSWORD_LENGTH)
            {
                throw new ArgumentException();
            }
            if (i_salt == null)
            {
                throw new ArgumentNullException();
            }
            if (SALT_LENGTH != i_salt.Length)
            {
                throw new ArgumentException();
            }

            // 暗号モジュール 対称アルゴリズム（ブロック)
            ICryptoTransform enc = (new RijndaelManaged()
                                    {
                                        KeySize = KEY_LENGTH * 8,
                                        BlockSize = BLOCK_LENGTH * 8,
                                        Mode = CipherMode.CFB,
                                        FeedbackSize = FEEDBACK_LENGTH * 8,
                                        Padding = PaddingMode.Zeros,
                                        Key = createSecretKey(i_localPrivacyPassword),
                                        IV = createInitialVector(i_engineBoots, i_engineTime, i_salt),
                                    }).CreateEncryptor();
            Byte[] encrypted = new Byte[i_source.Length];
            // With zero padding, the final transform rounds the output up to a whole 16-byte
            // block, so only the first i_source.Length bytes are kept. For example, a 20-byte
            // input yields 32 transformed bytes, of which 20 are returned.
            Byte[] finalInput = enc.TransformFinalBlock(i_source, 0, i_source.Length);
            for (int i = 0; i < i_source.Length; i++)
            {
                encrypted[i] = finalInput[i];
            }
            return encrypted;
        }

        /// <summary>
        /// 復号を行います。
        /// </summary>
        /// <param name="i_source">復号対象の原文。</param>
        /// <param name="i_localPrivacyPassword">暗号キーのソルト。</param>
        /// <param name="i_engineBoots">ローカルの再起動回数。</param>
        /// <param name="i_engineTime">ローカルの再起動からの経過時間。</param>
        /// <param name="i_salt">ソルト。</param>
        /// <returns>復号文。</returns>
        public Byte[] Decrypt(Byte[] i_source, Byte[] i_localPrivacyPassword, Int32 i_engineBoots, Int32 i_engineTime, Byte[] i_salt)
        {
            if (i_source == null)
            {
                throw new ArgumentNullException();
            }
            if (i_localPrivacyPassword == null)
            {
                throw new ArgumentNullException();
            }
            if (i_localPrivacyPassword.Length < REQUIRED_LOCALPRIVACYPASSWORD_LENGTH)
            {
                throw new ArgumentException();
            }
            if (i_salt == null)
            {
                throw new ArgumentNullException();
            }
            if (SALT_LENGTH != i_salt.Length)
            {
                throw new ArgumentException();
            }

            // 復号モジュール　対称アルゴリズム（ブロック）
            ICryptoTransform enc = (new RijndaelManaged()
                                    {
                                        KeySize = KEY_LENGTH * 8,
                                        BlockSize = BLOCK_LENGTH * 8,
                                        Mode = CipherMode.CFB,
                                        FeedbackSize = FEEDBACK_LENGTH * 8,
                                        Padding = PaddingMode.Zeros,
                                        Key = createSecretKey(i_localPrivacyPassword),
                                        IV = createInitialVector(i_engineBoots, i_engineTime, i_salt),
                                    }).CreateDecryptor();
            Byte[] decrypted = new Byte[i_source.Length];
            // The input splits into whole blocks and a tail. For example, 20 bytes gives count 1
            // and mod 4, so one block is decrypted directly and four bytes remain.
            Int32 count = i_source.Length / BLOCK_LENGTH;
            Int32 mod = i_source.Length % BLOCK_LENGTH;
            for (int i = 0; i < count; i++)
            {
                // Each full block is decrypted straight into the output at the same offset it had
                // in the input.
                Int32 c = enc.TransformBlock(i_source, i * BLOCK_LENGTH, BLOCK_LENGTH, decrypted, i * BLOCK_LENGTH);
            }
            // The tail is copied into a zero-filled 16-byte block so that the final transform
            // receives a whole block.
            Byte[] input = new Byte[BLOCK_LENGTH];
            for (int i = 0; i < input.Length; i++)
            {
                input[i] = 0;
            }
            for (int i = 0; i < mod; i++)
            {
                input[i] = i_source[i + (count * BLOCK_LENGTH)];
            }
            // In CFB, each plaintext byte is the ciphertext byte XORed with a keystream drawn from
            // the previous ciphertext block, so the zero fill does not change the first mod bytes,
            // and only those are written back. When mod is 0, the zero block is still transformed
            // but nothing is copied.
            Byte[] finalInput = enc.TransformFinalBlock(input, 0, BLOCK_LENGTH);
            for (int i = 0; i < mod; i++)
            {
                decrypted[i + (count * BLOCK_LENGTH)] = finalInput[i];
            }
            return decrypted;
        }

        /// <summary>
        /// シークレット キーを生成します。
        /// </summary>
        /// <param name="i_localPrivacyPassword">ローカル プライバシー パスワード。</param>
        /// <returns>シークレット キー。</returns>
        private Byte[] createSecretKey(Byte[] i_localPrivacyPassword)
        {
            // The key is the first 16 bytes of the password. The length check in Encrypt and
            // Decrypt guarantees those bytes exist, and any further bytes are ignored.
            Byte[] secretKey = new Byte[KEY_LENGTH];
            for (int i = 0; i < KEY_LENGTH; i++)
            {
                secretKey[i] = (Byte)i_localPrivacyPassword[i];
            }
            return secretKey;
        }

        /// <summary>
        /// 初期化ベクトルを生成します。
        /// </summary>
        /// <param name="i_engineBoots">ローカルの再起動回数。</param>
        /// <param name="i_engineTime">ローカルの再起動からの経過時間。</param>
        /// <param name="i_salt">ソルト。</param>
        /// <returns>初期化ベクトル。</returns>
        private Byte[] createInitialVector(Int32 i_engineBoots, Int32 i_engineTime, Byte[] i_salt)
        {
            Byte[] iv = new Byte[IV_LENGTH];
            // HostToNetworkOrder puts each 4-byte counter in big-endian order on any host. For
            // example, engine boots of 1 becomes 00 00 00 01.
            Byte[] engineBoots = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i_engineBoots));
            Byte[] engineTime = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i_engineTime));
            for (int i = 0; i < engineBoots.Length; i++)
            {
                iv[i] = engineBoots[i];
            }
            for (int i = 0; i < engineTime.Length; i++)
            {
                iv[i + engineBoots.Length] = engineTime[i];
            }
            // The IV holds boots in bytes 0 to 3, time in bytes 4 to 7 and the salt in bytes 8 to
            // 15. Because the salt was checked to be exactly 8 bytes, this fills all 16 IV bytes.
            for (int i = 0; i < i_salt.Length; i++)
            {
                iv[i + engineBoots.Length + engineTime.Length] = i_salt[i];
            }
            return iv;
        }
    }
}
