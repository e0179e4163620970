namespace Selnevel.PelneNex.Protocol.Snmp
{
    /// <summary>
    /// Various Constants needed for SNMP.
    /// </summary>
    public class Constants
    {
        #region enumurations
        /// <summary>
        /// Enumuration for NonConfirmedClass ErrorStatus parameter return values
        /// </summary>
        public enum SnmpErrorStatus
        {
            /// <summary>
            /// No error has occurred. 
            /// This is also used as a default return value when the operation committed 
            /// to the remote Agent does not cause a Network error (RFC 1157 - SNMP)
            /// or Internal Error (RFC 1905 - SNMPv2C)
            /// </summary>
            NoError = 0,
            /// <summary>
            /// This condition occurs when an SNMP PDU is created by the SNMP entity, and 
            /// the size of the resultant message is greater than either a local constraint or 
            /// the maximum message size of the originator.
            /// </summary>
            TooBig = 1,
            /// <summary>
            /// This condition occurs when the name of a requested VarBind does not exist. 
            /// </summary>
            NoSuchName = 2,
            /// <summary>
            /// This condition occurs when a SetRequest-PDU contains a value in the VarBind list that is 
            /// unacceptable for some reason.
            /// </summary>
            BadValue = 3,
            /// <summary>
            /// This condition occurs when a SetRequest-PDU contains a VarBind name that specifies a 
            /// variable that is defined to have the 'read-only' syntax.
            /// </summary>
            ReadOnly = 4,
            /// <summary>
            /// This condition occurs when a genErr occurs that is not part of any other error codes. 
            /// This is a catch all error code listed.
            /// </summary>
            GenErr = 5,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            NoAccess = 6,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            WrongType = 7,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            WrongLength = 8,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            WrongEncoding = 9,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            WrongValue = 10,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            NoCreation = 11,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            InconsistentValue = 12,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            ResourceUnavailable = 13,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            CommitFailed = 14,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            UndoFailed = 15,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            AuthorizationError = 16,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            NotWritable = 17,
            /// <summary>
            /// RFC 1905(SNMP v2c).
            /// </summary>
            InconsistentName = 18,

            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsUnsupportedSecLevels = 19,
            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsNotInTimeWindows = 20,
            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsUnknownUserNames = 21,
            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsUnknownEngineIDs = 22,
            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsWrongDigests = 23,
            /// <summary>
            /// RFC3414(SNMPv3 User based Security Model)
            /// </summary>
            usmStatsDecryptionErrors = 24,

            /// <summary>
            /// RFC3412(SNMPv3 SNMP Message Processing Model)
            /// </summary>
            snmpMPDStats = 25,
            /// <summary>
            /// RFC3412(SNMPv3 SNMP Message Processing Model)
            /// </summary>
            snmpUnknownSecurityModels = 26,
            /// <summary>
            /// RFC3412(SNMPv3 SNMP Message Processing Model)
            /// </summary>
            snmpInvalidMsgs = 27,
            /// <summary>
            /// RFC3412(SNMPv3 SNMP Message Processing Model)
            /// </summary>
            snmpUnknownPDUHandlers = 28,

            /// <summary>
            /// RFC3415(SNMPv3 View-based Access Control Model (VACM))
            /// </summary>
            snmpUnavailableContexts = 29,
            /// <summary>
            /// RFC3415(SNMPv3 View-based Access Control Model (VACM))
            /// </summary>
            snmpUnknownContexts = 30
        }

        /// <summary>
        /// The authentication algorithm used for the authentication process. 
        /// This should be applied only when the security level is authenticated.
        /// </summary>
        public enum AuthenticationHashAlgorithm
        {
            /// <summary>
            /// Message Digest Algorithm. Uses 128 bit hash value.
            /// Should be used only for backward compatibility with systems that do not support SHA1.
            /// </summary>
            MD5 = 2,
            /// <summary>
            /// Secure Hash Algorithm 1. Uses 160 bit hash value.
            /// </summary>
            SHA1 = 3,
            /// <summary>
            /// Secure Hash Algorithm 2. Uses 256 bit hash value.
            /// </summary>
            SHA256 = 5,
            /// <summary>
            /// Secure Hash Algorithm 2. Uses 384 bit hash value.
            /// </summary>
            SHA384 = 6,
            /// <summary>
            /// Secure Hash Algorithm 2. Uses 512 bit hash value.
            /// </summary>
            SHA512 = 7
        }

        /// <summary>
        /// Encryption Method. Used when the security level is enabled.
        /// This should be applied only when the security level is encrypted.
        /// </summary>
        public enum PrivacyAlgorithm
        {
            /// <summary>
            /// Data Encryption Standard.
            /// </summary>
            DES = 2,
            /// <summary>
            /// Advanced Encryption Standard.
            /// </summary>
            AES128 = 4
        }

        /// <summary>
        /// Option that can be bitwise combined into the byte header of MSGFLAG. 
        /// This determines what the userSM should do when processing the PDU.
        /// </summary>
        public enum MsgFlagsBit
        {
            /// <summary>
            /// This means that the PDU should be encrypted.
            /// </summary>
            PrivFlag = 2,	// privacy
            /// <summary>
            /// This means that the PDU should be authenticated.
            /// </summary>
            AuthFlag = 1,	// auth
            /// <summary>
            /// If this is true, the REPORT pdu will be sent back to the indicator.
            /// </summary>
            ReportableFlag = 4
        }

        /// <summary>
        /// Securitv Levels used with SNMPv3
        /// </summary>
        public enum MsgFlags
        {
            /// <summary>
            /// No Authentication No Privacy
            /// </summary>
            NoAuthNoPriv = 0x00,
            /// <summary>
            /// Authenication No Privacy
            /// </summary>
            AuthNoPriv = 0x01,
            /// <summary>
            /// Authenticaion with Privacy
            /// </summary>
            AuthPriv = 0x03,
            /// <summary>
            /// No Authetication No Privacy. A report is sent back.
            /// </summary>
            ReportableNoAuthNoPriv = 0x04,
            /// <summary>
            /// Authentication Only. A report is sent back.
            /// </summary>
            ReportableAuthNoPriv = 0x05,
            /// <summary>
            /// Authentication with Privacy. A report is sent back.
            /// </summary>
            ReportableAuthPriv = 0x07
        }


        /// <summary>
        /// Standard generic traps.
        /// </summary>
        public enum GenericTrap
        {
            /// <summary>
            /// Cold power up.
            /// </summary>
            ColdStart = 0x00,
            /// <summary>
            /// Warm start down. 
            /// </summary>
            WarmStart = 0x01,
            /// <summary>
            /// Link go down
            /// </summary>
            LinkDown = 0x02,
            /// <summary>
            /// Link go up.
            /// </summary>
            LinkUp = 0x03,
            /// <summary>
            /// Authentication failure trap.
            /// </summary>
            AuthenticationFailure = 0x04,
            /// <summary>
            /// EGP Neighbor loss.
            /// </summary>
            EgpNeighborLoss = 0x05,
            /// <summary>
            /// Enterprise specific trap.
            /// </summary>
            EnterpriseSpecific = 0x06
        }
        #endregion

        /// <summary>
        /// Standard message max size.
        /// </summary>
        public const int DEFAULT_MSG_MAX_SIZE = 484;
        /// <summary>
        /// Default unicast timeout.
        /// </summary>
        public const int DEFAULT_TIMEOUT_MILLISEC_UNICAST = 3000;
        /// <summary>
        /// Default unicast retry count.
        /// </summary>
        public const int DEFAULT_RETRY_COUNT_UNICAST = 3;
        /// <summary>
        /// Default broadcast timeout.
        /// </summary>
        public const int DEFAULT_TIMEOUT_MILLISEC_BROADCAST = 30000;
        /// <summary>
        /// Standard SNMP source port.
        /// </summary>
        public const int DEFAULT_SOURCE_PORT = 0;
        /// <summary>
        /// Standard SNMP destination port.
        /// </summary>
        public const int SNMP_PORT = 161;

        /// <summary>
        /// USM statistic OID of unsupported security level error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSUNSUPPORTEDSECLEVELS = "1.3.6.1.6.3.15.1.1.1.0";
        /// <summary>
        /// USM statistic OID of not in time window error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSNOTINTIMEWINDOWS = "1.3.6.1.6.3.15.1.1.2.0";
        /// <summary>
        /// USM statistic OID of unknown user name error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSUNKNOWNUSERNAMES = "1.3.6.1.6.3.15.1.1.3.0";
        /// <summary>
        /// USM statistic OID of unknown engine id error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSUNKNOWNENGINEIDS = "1.3.6.1.6.3.15.1.1.4.0";
        /// <summary>
        /// USM statistic OID of wrong authentication digest error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSWRONGDIGESTS = "1.3.6.1.6.3.15.1.1.5.0";
        /// <summary>
        /// USM statistic OID of decryption error. 
        /// </summary>
        public const string ERROR_OID_USMSTATSDECRYPTIONERRORS = "1.3.6.1.6.3.15.1.1.6.0";
        /// <summary>
        /// Statistic OID of the message processing dispatcher. 
        /// </summary>
        public const string ERROR_OID_SNMPMPDSTATS = "1.3.6.1.6.3.11.2.1";
        /// <summary>
        /// USM statistic OID of unknown security model error. 
        /// </summary>
        public const string ERROR_OID_SNMPUNKNOWNSECURITYMODELS = "1.3.6.1.6.3.11.2.1.1.0";
        /// <summary>
        /// USM statistic OID of invalid message error. 
        /// </summary>
        public const string ERROR_OID_SNMPINVALIDMSGS = "1.3.6.1.6.3.11.2.1.2.0";
        /// <summary>
        /// USM statistic OID of unknown pdu handler error. 
        /// </summary>
        public const string ERROR_OID_SNMPUNKNOWNPDUHANDLERS = "1.3.6.1.6.3.11.2.1.3.0";
        /// <summary>
        /// USM statistic OID of unavailable context error. 
        /// </summary>
        public const string ERROR_OID_SNMPUNAVAILABLECONTEXTS = "1.3.6.1.6.3.12.1.4.0";
        /// <summary>
        /// USM statistic OID of unknown context error. 
        /// </summary>
        public const string ERROR_OID_SNMPUNKNOWNCONTEXTS = "1.3.6.1.6.3.12.1.5.0";
    }
}
