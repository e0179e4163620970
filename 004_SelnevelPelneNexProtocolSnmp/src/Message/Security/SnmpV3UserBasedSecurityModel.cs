/*
 * Implements the SNMPv3 user-based security model. It holds the six USM security-parameter fields,
 * encodes them as a TLV sequence, and converts messages between plain and communication format by
 * applying HMAC authentication and encryption as the message flags request. Constructors either
 * take the fields directly or parse them from an encoded sequence, then resolve the digest and
 * cipher and turn non-empty passwords into localized keys bound to the engine ID. The outgoing
 * conversion writes a new salt and HMAC into the instance's own parameter fields before encoding
 * them, so each call changes the instance. The incoming conversion verifies and decrypts with the
 * parameter fields parsed at construction, so it expects an instance built from the received
 * message's security parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Selnevel.PelneNex.Protocol.Snmp.Message.Security.Cryptography;
using Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security
{
    /// <summary>Provides the user based security model-specialized functions to SNMPv3 messages.</summary>
    public class SnmpV3UserBasedSecurityModel : ISnmpV3SecurityModel
    {
        /// <summary>Gets the SNMPv3 message security parameters.</summary>
        public byte[] SecurityParameters { get { return this.ToTlv().ToByteArray(); } }

        /// <summary>Gets the authoritative SNMP entity contents.</summary>
        public byte[] MsgAuthoritativeEngineId { get { return (byte[])this.m_msgAuthoritativeEngineID.Clone(); } }

        /// <summary>Gets the SNMP engine boots count.</summary>
        public int MsgAuthoritativeEngineBoots { get { return this.m_msgAuthoritativeEngineBoots; } }

        /// <summary>Gets the SNMP engine time count.</summary>
        public int MsgAuthoritativeEngineTime { get { return this.m_msgAuthoritativeEngineTime; } }

        /// <summary>Gets the name of the message issuer.</summary>
        public byte[] MsgUserName { get { return (byte[])this.m_msgUserName.Clone(); } }

        /// <summary>Gets the message authentication.</summary>
        public byte[] MsgAuthenticationParameters { get { return (byte[])this.m_msgAuthenticationParameters.Clone(); } }

        /// <summary>Gets the message privacy parameters.</summary>
        public byte[] MsgPrivacyParameters { get { return (byte[])this.m_msgPrivacyParameters.Clone(); } }

        /// <summary>Initializes a new instance of the <see cref="SnmpV3UserBasedSecurityModel"/> class.</summary>
        /// <param name="i_msgAuthoritativeEngineID">The authoritative SNMP entity contents.</param>
        /// <param name="i_msgAuthoritativeEngineBoots">The SNMP engine boots count.</param>
        /// <param name="i_msgAuthoritativeEngineTime">The SNMP engine time count.</param>
        /// <param name="i_msgUserName">The name of the message issuer.</param>
        public SnmpV3UserBasedSecurityModel(byte[] i_msgAuthoritativeEngineID, int i_msgAuthoritativeEngineBoots, int i_msgAuthoritativeEngineTime, byte[] i_msgUserName)
            : this(
            i_msgAuthoritativeEngineID,
            i_msgAuthoritativeEngineBoots,
            i_msgAuthoritativeEngineTime,
            i_msgUserName,
            AuthenticationHashAlgorithm.MD5,
            null,
            PrivacyAlgorithm.DES,
            null)
        { }

        /// <summary>Initializes a new instance of the <see cref="SnmpV3UserBasedSecurityModel"/> class.</summary>
        /// <param name="i_msgAuthoritativeEngineID">The authoritative SNMP entity contents.</param>
        /// <param name="i_msgAuthoritativeEngineBoots">The SNMP engine boots count.</param>
        /// <param name="i_msgAuthoritativeEngineTime">The SNMP engine time count.</param>
        /// <param name="i_msgUserName">The name of the message issuer.</param>
        /// <param name="i_authenticationAlgorithm">The hash algorithm.</param>
        /// <param name="i_authenticationPassword">The password for authentication operation.</param>
        /// <param name="i_privacyAlgorithm">The cryptographic algorithm.</param>
        /// <param name="i_privacyPassword">The password for privacy operation.</param>
        public SnmpV3UserBasedSecurityModel(
            byte[] i_msgAuthoritativeEngineID,
            int i_msgAuthoritativeEngineBoots,
            int i_msgAuthoritativeEngineTime,
            byte[] i_msgUserName,
            AuthenticationHashAlgorithm i_authenticationAlgorithm,
            byte[] i_authenticationPassword,
            PrivacyAlgorithm i_privacyAlgorithm,
            byte[] i_privacyPassword)
        {
            // Only the engine ID and the user name are required; null passwords are allowed and
            // mean that no localized key exists for that service.
            if (null == i_msgAuthoritativeEngineID) { throw new ArgumentNullException(); }
            if (null == i_msgUserName) { throw new ArgumentNullException(); }

            // Arrays are cloned on the way in, as the properties clone on the way out, so callers
            // cannot change the stored fields through their own references.
            this.m_msgAuthoritativeEngineID = (byte[])i_msgAuthoritativeEngineID.Clone();
            this.m_msgAuthoritativeEngineBoots = i_msgAuthoritativeEngineBoots;
            this.m_msgAuthoritativeEngineTime = i_msgAuthoritativeEngineTime;
            this.m_msgUserName = (byte[])i_msgUserName.Clone();
            // The authentication and privacy parameters start empty and are filled only by the
            // outgoing ConvertFormat.
            this.m_msgAuthenticationParameters = new byte[0];
            this.m_msgPrivacyParameters = new byte[0];

            // This must run after the engine ID is stored, because key localization reads
            // m_msgAuthoritativeEngineID.
            this.setMemberVariablesOfSecurityInformation(
                i_authenticationAlgorithm,
                i_authenticationPassword,
                i_privacyAlgorithm,
                i_privacyPassword);
        }

        /// <summary>Initializes a new instance of the <see cref="SnmpV3UserBasedSecurityModel"/> class.</summary>
        /// <param name="i_securityParameters">The security parameters.</param>
        public SnmpV3UserBasedSecurityModel(byte[] i_securityParameters)
            : this(
            i_securityParameters,
            AuthenticationHashAlgorithm.MD5,
            null,
            PrivacyAlgorithm.DES,
            null) { }

        /// <summary>Initializes a new instance of the <see cref="SnmpV3UserBasedSecurityModel"/> class.</summary>
        /// <param name="i_securityParameters">The security parameters.</param>
        /// <param name="i_authenticationAlgorithm">The hash algorithm.</param>
        /// <param name="i_authenticationPassword">The password for authentication operation.</param>
        /// <param name="i_privacyAlgorithm">The cryptographic algorithm.</param>
        /// <param name="i_privacyPassword">The password for privacy operation.</param>
        public SnmpV3UserBasedSecurityModel(
            byte[] i_securityParameters,
            AuthenticationHashAlgorithm i_authenticationAlgorithm,
            byte[] i_authenticationPassword,
            PrivacyAlgorithm i_privacyAlgorithm,
            byte[] i_privacyPassword)
        {
            // The enumeration is expected to yield the outer Sequence first and then its six
            // fields, in the order toTlvWithAuthenticationAndPrivacyParameters writes them; any
            // item of the wrong type throws StructureException.
            var iterator = new TlvFactory().Create(i_securityParameters).GetEnumerator();
            iterator.MoveNext();
            if (!(iterator.Current is Sequence)) { throw new StructureException(); }

            iterator.MoveNext();
            var msgAuthoritativeEngineID = iterator.Current as OctetString;
            if (null == msgAuthoritativeEngineID) { throw new StructureException(); }

            // Each ValueArray is stored as returned. The parsed fields become the instance's
            // state, including the received HMAC and salt that the incoming ConvertFormat relies
            // on.
            this.m_msgAuthoritativeEngineID = msgAuthoritativeEngineID.ValueArray;
            iterator.MoveNext();
            var msgAuthoritativeEngineBoots = iterator.Current as Integer;
            if (null == msgAuthoritativeEngineBoots) { throw new StructureException(); }

            this.m_msgAuthoritativeEngineBoots = msgAuthoritativeEngineBoots.Value;
            iterator.MoveNext();
            var msgAuthoritativeEngineTime = iterator.Current as Integer;
            if (null == msgAuthoritativeEngineTime) { throw new StructureException(); }

            this.m_msgAuthoritativeEngineTime = msgAuthoritativeEngineTime.Value;
            iterator.MoveNext();
            var msgUserName = iterator.Current as OctetString;
            if (null == msgUserName) { throw new StructureException(); }

            this.m_msgUserName = msgUserName.ValueArray;
            iterator.MoveNext();
            var msgAuthenticationParameters = iterator.Current as OctetString;
            if (null == msgAuthenticationParameters) { throw new StructureException(); }

            this.m_msgAuthenticationParameters = msgAuthenticationParameters.ValueArray;
            iterator.MoveNext();
            var msgPrivacyParameters = iterator.Current as OctetString;
            if (null == msgPrivacyParameters) { throw new StructureException(); }

            this.m_msgPrivacyParameters = msgPrivacyParameters.ValueArray;
            iterator.MoveNext();

            // Keys here are localized with the engine ID read from the message, not with one
            // supplied by the caller.
            this.setMemberVariablesOfSecurityInformation(
                i_authenticationAlgorithm,
                i_authenticationPassword,
                i_privacyAlgorithm,
                i_privacyPassword);
        }

        /// <summary>
        /// Resolves the digest first and then the cipher, throwing NotSupportedException for an
        /// algorithm missing from either table. Both passwords are localized by the authentication
        /// digest's PasswordToKey using a copy of the engine ID. A null or empty password leaves
        /// its key null, and ConvertFormat rejects that only when the flags call for that service.
        /// </summary>
        private void setMemberVariablesOfSecurityInformation(
            AuthenticationHashAlgorithm i_authenticationAlgorithm,
            byte[] i_authenticationPassword,
            PrivacyAlgorithm i_privacyAlgorithm,
            byte[] i_privacyPassword)
        {
            if (DigestFactory.TryGetValue(i_authenticationAlgorithm, out var createAuthenticationDigest))
            {
                this.m_authenticationDigest = createAuthenticationDigest();
                if (CryptographyFactory.TryGetValue(i_privacyAlgorithm, out var createCryptography))
                {
                    this.m_privacyCryptography = createCryptography();
                    this.m_localAuthenticationPassword
                        = (null == i_authenticationPassword) || (0 == i_authenticationPassword.Length)
                        ? null
                        : this.m_authenticationDigest
                            .PasswordToKey(
                                (byte[])i_authenticationPassword.Clone(),
                                (byte[])this.m_msgAuthoritativeEngineID.Clone());
                    // The privacy key is also derived with the authentication digest, so the
                    // chosen hash decides its bytes as well.
                    this.m_localPrivacyPassword
                        = (null == i_privacyPassword) || (0 == i_privacyPassword.Length)
                        ? null
                        : this.m_authenticationDigest
                            .PasswordToKey(
                                (byte[])i_privacyPassword.Clone(),
                                (byte[])this.m_msgAuthoritativeEngineID.Clone());
                }
                else { throw new NotSupportedException(); }
            }
            else { throw new NotSupportedException(); }
        }

        /// <summary>Apply the user based message security model and generate a SNMPv3 message in communication format.</summary>
        /// <param name="i_v3PlainFormatMessage">The message in plain format.</param>
        /// <returns>The SNMPv3 message object in communication format.</returns>
        public SnmpV3CommunicationFormatMessage ConvertFormat(SnmpV3PlainFormatMessage i_v3PlainFormatMessage)
        {
            // Each flag is true only when its bit survives the AND with the message flags; the two
            // tests are independent of each other.
            Constants.MsgFlags msgFlags = i_v3PlainFormatMessage.MsgFlags;
            bool requireAuthentication = ((Constants.MsgFlags)Constants.MsgFlagsBit.AuthFlag == ((Constants.MsgFlags)Constants.MsgFlagsBit.AuthFlag & msgFlags));
            bool needPrivacy = ((Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag == ((Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag & msgFlags));
            // Requesting authentication or privacy without the matching localized key is a caller
            // error, raised before any state changes.
            if ((requireAuthentication && (null == this.m_localAuthenticationPassword)) || (needPrivacy && (null == this.m_localPrivacyPassword))) { throw new InvalidOperationException(); }

            var scopedPdu = new ScopedPdu(i_v3PlainFormatMessage.ContextEngineId, i_v3PlainFormatMessage.ContextName, i_v3PlainFormatMessage.Pdu);

            // Since it is processing of transmission data, the communication format data is recorded.
            IScopedPduData scopedPduData;
            // With privacy, a new salt is drawn for each message and kept in
            // m_msgPrivacyParameters, so the same value is the cipher salt and is sent in the
            // security parameters for the receiver to rebuild the IV.
            if (needPrivacy)
            {
                // The cipher works on the scoped PDU's encoded TLV bytes, so the PDU is encoded
                // first.
                byte[] plainScopedPduData = scopedPdu.ToTlv().ToByteArray();
                this.m_msgPrivacyParameters = this.m_privacyCryptography.CreateSalt();

                scopedPduData
                    = new EncryptedPdu(
                        this.m_privacyCryptography
                            .Encrypt(
                                plainScopedPduData,
                                this.m_localPrivacyPassword,
                                this.m_msgAuthoritativeEngineBoots,
                                this.m_msgAuthoritativeEngineTime,
                                this.m_msgPrivacyParameters));
            }
            else
            {
                // Without privacy, the plain scoped PDU is cloned and the privacy parameters are
                // cleared, so no salt from an earlier call is sent.
                scopedPduData = (ScopedPdu)scopedPdu.Clone();
                this.m_msgPrivacyParameters = new byte[0];
            }

            if (!requireAuthentication)
            {
                // Likewise, no HMAC from an earlier call is sent.
                this.m_msgAuthenticationParameters = new byte[0];
            }
            else
            {
                // Generate a message made of valid authentication parameters.
                byte[] msgAuthenticationParameters = new byte[this.m_authenticationDigest.HmacDigestSize];
                // The HMAC is computed over the whole message with the authentication field
                // zero-filled to the digest size, e.g. 12 zero bytes when HmacDigestSize is 12.
                // This keeps the encoding the same length as the final message, so the receiver
                // can repeat the computation.
                for (int i = 0; i < msgAuthenticationParameters.Length; ++i)
                {
                    msgAuthenticationParameters[i] = 0;
                }
                // The placeholder is encoded next to the privacy parameters just set, so the salt
                // is covered by the HMAC.
                byte[] securityParameters = this.toTlvWithAuthenticationAndPrivacyParameters(msgAuthenticationParameters, this.m_msgPrivacyParameters).ToByteArray();
                // The check message uses the same header values and scoped PDU data as the message
                // returned below, so only the authentication bytes differ between them.
                byte[] validityCheckSourceMessage
                    = new SnmpV3CommunicationFormatMessage(i_v3PlainFormatMessage.MsgId, i_v3PlainFormatMessage.MsgMaxSize, i_v3PlainFormatMessage.MsgFlags, i_v3PlainFormatMessage.SecurityModel, securityParameters, scopedPduData).ToByteArray();
                // generate an authentication value.
                byte[] generatedMsgAuthenticationParameters = this.m_authenticationDigest.HmacDigest(this.m_localAuthenticationPassword, validityCheckSourceMessage);
                // Storing the HMAC in the field is what makes SecurityParameters below carry it.
                this.m_msgAuthenticationParameters = (byte[])generatedMsgAuthenticationParameters.Clone();
            }

            // SecurityParameters is read only here, after both parameter fields were updated;
            // reading it earlier would encode the old salt and HMAC.
            return new SnmpV3CommunicationFormatMessage(i_v3PlainFormatMessage.MsgId, i_v3PlainFormatMessage.MsgMaxSize, i_v3PlainFormatMessage.MsgFlags, i_v3PlainFormatMessage.SecurityModel, this.SecurityParameters, scopedPduData);
        }

        /// <summary>Apply the user based message security model and generate a SNMPv3 message in plain format.</summary>
        /// <param name="i_v3CommunicationFormatMessage">The message in communication format.</param>
        /// <returns>The SNMPv3 message object in plain format.</returns>
        /// <exception cref="InvalidDataException">Authentication failed.</exception>
        public SnmpV3PlainFormatMessage ConvertFormat(SnmpV3CommunicationFormatMessage i_v3CommunicationFormatMessage)
        {
            Constants.MsgFlags msgFlags = i_v3CommunicationFormatMessage.MsgFlags;
            bool requireAuthentication = ((Constants.MsgFlags)Constants.MsgFlagsBit.AuthFlag == ((Constants.MsgFlags)Constants.MsgFlagsBit.AuthFlag & msgFlags));
            bool needPrivacy = ((Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag == ((Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag & msgFlags));
            // Same precondition as in the outgoing conversion.
            if ((requireAuthentication && (null == this.m_localAuthenticationPassword)) || (needPrivacy && (null == this.m_localPrivacyPassword))) { throw new InvalidOperationException(); }

            // Verification rebuilds the message exactly as the sender hashed it: the header, a
            // zeroed authentication field of digest size, this instance's privacy parameters and
            // the received scoped PDU data. It then compares the HMAC over that message with the
            // received one.
            if (requireAuthentication)
            {
                byte[] msgAuthenticationParameters = new byte[this.m_authenticationDigest.HmacDigestSize];
                for (int i = 0; i < msgAuthenticationParameters.Length; ++i)
                {
                    msgAuthenticationParameters[i] = 0;
                }
                byte[] securityParameters = this.toTlvWithAuthenticationAndPrivacyParameters(msgAuthenticationParameters, this.m_msgPrivacyParameters).ToByteArray();
                byte[] validityCheckSourceMessage
                    = new SnmpV3CommunicationFormatMessage(i_v3CommunicationFormatMessage.MsgId, i_v3CommunicationFormatMessage.MsgMaxSize, i_v3CommunicationFormatMessage.MsgFlags, i_v3CommunicationFormatMessage.SecurityModel, securityParameters, i_v3CommunicationFormatMessage.ScopedPduData).ToByteArray();
                // generate an authentication value.
                byte[] generatedMsgAuthenticationParameters = this.m_authenticationDigest.HmacDigest(this.m_localAuthenticationPassword, validityCheckSourceMessage);
                // The authentication value is checked.
                if (this.m_msgAuthenticationParameters.Length != generatedMsgAuthenticationParameters.Length) { throw new InvalidDataException(); }
                // Differences are ORed over every byte instead of stopping at the first mismatch;
                // e.g. 0xA5 against 0xA4 adds 0x01. Any nonzero result rejects the message with
                // InvalidDataException, and a length mismatch has already thrown above.
                int difference = 0;
                for (int i = 0; i < this.m_msgAuthenticationParameters.Length; ++i)
                {
                    difference |= this.m_msgAuthenticationParameters[i] ^ generatedMsgAuthenticationParameters[i];
                }
                if (0 != difference) { throw new InvalidDataException(); }
            }

            // Since it is the process of receiving data, the communication format data is referred to.
            ScopedPdu scopedPdu;
            // With privacy, the received data must be an EncryptedPdu, otherwise
            // InvalidOperationException is thrown. It is decrypted with the salt read from the
            // received privacy parameters and parsed into a ScopedPdu.
            if (needPrivacy)
            {
                var encryptedPduData = (IScopedPduData)i_v3CommunicationFormatMessage.ScopedPduData.Clone() as EncryptedPdu;
                if (null == encryptedPduData) { throw new InvalidOperationException(); }

                scopedPdu
                    = new ScopedPdu(
                        this.m_privacyCryptography
                            .Decrypt(
                                encryptedPduData.EncryptedPduData,
                                this.m_localPrivacyPassword,
                                this.m_msgAuthoritativeEngineBoots,
                                this.m_msgAuthoritativeEngineTime,
                                this.m_msgPrivacyParameters));
            }
            else
            {
                // Without privacy, the data must already be a ScopedPdu; an EncryptedPdu here
                // means the flags and payload disagree, which raises InvalidOperationException.
                scopedPdu = (IScopedPduData)i_v3CommunicationFormatMessage.ScopedPduData.Clone() as ScopedPdu;
                if (null == scopedPdu) { throw new InvalidOperationException(); }
            }

            // The plain message keeps the received header fields and this instance's encoded
            // security parameters, which are those parsed from the message.
            var responseMessage
                = new SnmpV3PlainFormatMessage(
                    i_v3CommunicationFormatMessage.MsgId,
                    i_v3CommunicationFormatMessage.MsgMaxSize,
                    i_v3CommunicationFormatMessage.MsgFlags,
                    i_v3CommunicationFormatMessage.SecurityModel,
                    this.SecurityParameters,
                    scopedPdu.ContextEngineId,
                    scopedPdu.ContextName);
            // The PDU is attached after construction through RegisterPdu, because the constructor
            // takes only the context fields.
            responseMessage.RegisterPdu(scopedPdu.Data);

            return responseMessage;
        }

        /// <summary>Gets an instance of <see cref="SnmpV3UserBasedSecurityModel"/> for a Probe operation.</summary>
        public static SnmpV3UserBasedSecurityModel GetProveInstance() { return new SnmpV3UserBasedSecurityModel(new byte[0], 0, 0, new byte[0]); }

        /// <summary>Gets an instance of <see cref="SnmpV3UserBasedSecurityModel"/> for a Synchronization operation.</summary>
        /// <param name="i_engineId">The engine id.</param>
        /// <returns>An instance of <see cref="SnmpV3UserBasedSecurityModel"/> for a Synchronisation operation.</returns>
        public static SnmpV3UserBasedSecurityModel GetSynchronizeInstance(byte[] i_engineId) { return new SnmpV3UserBasedSecurityModel(i_engineId, 0, 0, new byte[0]); }

        /// <summary>Generates a TLV object based on the contents of this instance.</summary>
        /// <returns>TLV object.</returns>
        public ITlvComponent ToTlv() { return this.toTlvWithAuthenticationAndPrivacyParameters(this.m_msgAuthenticationParameters, this.m_msgPrivacyParameters); }

        /// <summary>
        /// Builds the six-field sequence in the order the parsing constructor reads it: engine ID,
        /// boots, time, user name, authentication parameters, privacy parameters. The last two come
        /// from the arguments, so a zeroed HMAC placeholder can be encoded without touching the
        /// stored fields; every array is cloned.
        /// </summary>
        private ITlvComponent toTlvWithAuthenticationAndPrivacyParameters(byte[] i_authenticationParameters, byte[] i_privacyParameters)
        {
            var securityParameters = new Sequence();
            var msgAuthoritativeEngineID = new OctetString((byte[])this.m_msgAuthoritativeEngineID.Clone());
            var msgAuthoritativeEngineBoots = new Integer(this.m_msgAuthoritativeEngineBoots);
            var msgAuthoritativeEngineTime = new Integer(this.m_msgAuthoritativeEngineTime);
            var msgUserName = new OctetString((byte[])this.m_msgUserName.Clone());
            var msgAuthenticationParameters = new OctetString((byte[])i_authenticationParameters.Clone());
            var msgPrivacyParameters = new OctetString((byte[])i_privacyParameters.Clone());

            securityParameters.Add(msgAuthoritativeEngineID);
            securityParameters.Add(msgAuthoritativeEngineBoots);
            securityParameters.Add(msgAuthoritativeEngineTime);
            securityParameters.Add(msgUserName);
            securityParameters.Add(msgAuthenticationParameters);
            securityParameters.Add(msgPrivacyParameters);

            return securityParameters;
        }

        /// <summary>
        /// Maps each authentication choice to a constructor, so every instance gets its own digest
        /// object; a value outside these five raises NotSupportedException in
        /// setMemberVariablesOfSecurityInformation.
        /// </summary>
        private static Dictionary<AuthenticationHashAlgorithm, Func<IDigest>> DigestFactory
            = new Dictionary<AuthenticationHashAlgorithm, Func<IDigest>>()
            {
                { AuthenticationHashAlgorithm.MD5, () => { return new Md5();  } },
                { AuthenticationHashAlgorithm.SHA1, () => { return new Sha1();  } },
                { AuthenticationHashAlgorithm.SHA256, () => { return new Sha256();  } },
                { AuthenticationHashAlgorithm.SHA384, () => { return new Sha384();  } },
                { AuthenticationHashAlgorithm.SHA512, () => { return new Sha512();  } },
            };

        /// <summary>
        /// The engine ID and user name are set by the constructors and afterwards only cloned out.
        /// </summary>
        private byte[] m_msgAuthoritativeEngineID;
        /// <summary>
        /// Boots and time are fixed for each instance and passed to the cipher on every Encrypt and
        /// Decrypt call.
        /// </summary>
        private readonly int m_msgAuthoritativeEngineBoots;
        private readonly int m_msgAuthoritativeEngineTime;
        private byte[] m_msgUserName;
        /// <summary>
        /// Overwritten by each outgoing ConvertFormat; in a parsed instance they hold the received
        /// HMAC and salt.
        /// </summary>
        private byte[] m_msgAuthenticationParameters;
        private byte[] m_msgPrivacyParameters;

        private IDigest m_authenticationDigest;
        /// <summary>
        /// Null when no authentication password was given.
        /// </summary>
        private byte[] m_localAuthenticationPassword;

        /// <summary>
        /// Only DES and AES128 have ciphers; any other value raises NotSupportedException.
        /// </summary>
        private static Dictionary<PrivacyAlgorithm, Func<ICryptography>> CryptographyFactory
            = new Dictionary<PrivacyAlgorithm, Func<ICryptography>>()
            {
                { PrivacyAlgorithm.DES, () => { return new CbcDes();  } },
                { PrivacyAlgorithm.AES128, () => { return new CfbAes128();  } },
            };

        private ICryptography m_privacyCryptography;
        /// <summary>
        /// The localized key passed to the cipher; null when no privacy password was given.
        /// </summary>
        private byte[] m_localPrivacyPassword;

        /// <summary>Define the type of algorithm used to create the digest of the message.</summary>
        public enum AuthenticationHashAlgorithm
        {
            /// <summary>The md5 algorithm.</summary>
            MD5 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */2,

            /// <summary>The sha1 algorithm.</summary>
            SHA1 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */3,

            /// <summary>The SHA-256 algorithm.</summary>
            SHA256 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */5,

            /// <summary>The SHA-384 algorithm.</summary>
            SHA384 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */6,

            /// <summary>The SHA-512 algorithm.</summary>
            SHA512 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */7,
        }

        /// <summary>Define the type of algorithm used to encrypt the message.</summary>
        public enum PrivacyAlgorithm
        {
            /// <summary>The des-CBC algorithm.</summary>
            DES = /*Reference: https://tools.ietf.org/html/rfc3414#section-2.3.1 */2,

            /// <summary>The aes128-CFB-128 algorithm.</summary>
            AES128 = /*Reference: https://tools.ietf.org/html/draft-blumenthal-aes-usm-04#section-2.3.1 */4,
        }
    }
}
