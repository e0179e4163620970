using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    /// <summary>
    /// Return type for SNMP Get operation.
    /// </summary>
    public class SnmpGetResponse
    {
        /// <summary>
        /// Fixed once built: fields are set only in the constructor and exposed only through
        /// getters.
        /// </summary>
        private IPAddress m_responseSource;
        private Constants.SnmpErrorStatus m_errorStatus;
        private Int32 m_errorIndex;
        private List<SnmpVarBind> m_varBindList;

        /// <summary>
        /// RFC1157 UDP defintion:
        /// To send a datagram to a named SNMP entity, the transport port 161 is 
        /// used as the destinationport." Therefore, each device will have 161 socket
        /// even though two sockets are not allowed for one TCP or UDP listener connection.
        /// However, each device has their own IP, therefore, the IP address can be used
        /// to uniquely identifies the datagram responses.
        /// </summary>
        public IPAddress ResponseSource
        {
            get { return this.m_responseSource; }
        }
        /// <summary>
        /// ErrorStatus of the response.
        /// </summary>
        public Constants.SnmpErrorStatus ErrorStatus
        {
            get { return this.m_errorStatus; }
        }
        /// <summary>
        /// Contains problem VarBind index.
        /// When the ErrorStatus contains any error condition, this is set to 
        /// a na offset into the VarBind list indicating which VarBind has the error.
        /// </summary>
        public Int32 ErrorIndex
        {
            get { return this.m_errorIndex; }
        }
        /// <summary>
        /// List of return VarBinds received from the remote host.
        /// </summary>
        public IList<SnmpVarBind> VarBindList
        {
            // Each call returns a new read-only wrapper over the same internal list, so callers
            // cannot add or remove entries.
            get { return new ReadOnlyCollection<SnmpVarBind>(this.m_varBindList);}
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="i_responseSource">IP address where the response was received.</param>
        /// <param name="i_errorStatus">Constant.SnmpErrorStatus converted from ISO definitions</param>
        /// <param name="i_errorIndex">Index to where error occured. 0 means no error occured.</param>
        /// <param name="i_varBindList">SnmpVarBind list.</param>
        internal SnmpGetResponse(IPAddress i_responseSource, Constants.SnmpErrorStatus i_errorStatus, Int32 i_errorIndex, List<SnmpVarBind> i_varBindList)
        {
            this.m_responseSource = i_responseSource;
            this.m_errorStatus = i_errorStatus;
            this.m_errorIndex = i_errorIndex;
            // The list is copied, so later changes to the caller's list do not show through. A
            // null list makes the List constructor throw ArgumentNullException.
            this.m_varBindList = new List<SnmpVarBind>(i_varBindList);
        }

    }
}
