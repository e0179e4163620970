using System.Diagnostics.CodeAnalysis;

namespace Selnevel.PelneNex.Protocol.Snmp.Message
{
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="it uses by inner."), 
    SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification="it uses by inner.")]
    public class Constants
    {
        /// <summary>
		/// SNMP Version
		/// </summary>
        public enum SnmpVersion
        {
            /// <summary>
            /// version 1
            /// </summary>
            V1 = 0,

            /// <summary>
            /// version 3
            /// </summary>
            V3 = 3
        }

        /// <summary>
		/// SecurityModel
		/// </summary>
        public enum SecurityModel
        {
            /// <summary>
            /// use the UserName-based Security Model
            /// </summary>
            UserbaseSecurityModel = 3
        }

        /// <summary>
		/// MsgFlags
		/// </summary>
        public enum MsgFlags : int
        {
            /// <summary>
            /// no authentication
            /// </summary>
            NoAuthNoPriv = 0x00,

            /// <summary>
            /// authentication without privacy
            /// </summary>
            AuthNoPriv = 0x01,

            /// <summary>
            /// authentication with privacy
            /// </summary>
            AuthPriv = 0x03,

            /// <summary>
            /// no authentication (and report)
            /// </summary>
            ReportableNoAuthNoPriv = 0x04,

            /// <summary>
            /// authentication without privacy (and report)
            /// </summary>
            ReportableAuthNoPriv = 0x05,

            /// <summary>
            /// authentication with privacy (and report
            /// </summary>
            ReportableAuthPriv = 0x07
        }

        /// <summary>
        /// MsgFlags
        /// </summary>
        public enum MsgFlagsBit : int
        {
            /// <summary>
            /// authentication flag bit
            /// </summary>
            AuthFlag = 0x01,

            /// <summary>
            /// privacy flag bit
            /// </summary>
            PrivFlag = 0x02,

            /// <summary>
            /// reportable flag bit
            /// </summary>
            ReportableFlag = 0x04
        }

        /// <summary>
        /// for PDU
        /// </summary>
        public enum ErrorStatus : int
        {
            /// <summary>
            /// The error-status codes a response PDU can carry; the numbers go on the wire and must
            /// not change.
            /// </summary>
            NoError = 0,
            TooBig = 1,
            NoSuchName = 2,
            BadValue = 3,
            ReadOnly = 4,
            GenErr = 5,
            NoAccess = 6,
            WrongType = 7,
            WrongLength = 8,
            WrongEncoding = 9,
            WrongValue = 10,
            NoCreation = 11,
            InconsistentValue = 12,
            ResourceUnavailable = 13,
            CommitFailed = 14,
            UndoFailed = 15,
            AuthorizationError = 16,
            NotWritable = 17,
            InconsistentName = 18
        }

        /// <summary>
		/// for PDU
		/// </summary>
        public enum GenericTrap : int
        {
            /// <summary>
            /// Generic trap numbers used in version 1 trap PDUs.
            /// </summary>
            ColdStart = 0,
            WarmStart = 1,
            LinkDown = 2,
            LinkUp = 3,
            AuthenticationFailure = 4,
            EgpNeighborLoss = 5,
            EnterpriseSpecific = 6
        }
    }
}
