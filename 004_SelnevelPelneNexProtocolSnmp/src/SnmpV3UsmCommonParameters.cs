/*
 * Holds an SNMPv3 user-based security engine's ID, boot count and engine time. The reported time
 * moves forward by the local seconds elapsed since the object was built. The ID is copied both
 * when stored and when read, so callers never share the stored bytes.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    public class SnmpV3UsmCommonParameters
    {
        byte[] m_engineId;
        int m_engineBoots;
        int m_engineTime;
        DateTime m_instanceCreated;

        public byte[] EngineId
        {
            get { return (byte[])m_engineId.Clone(); }
        }
        public int EngineBoots
        {
            get { return m_engineBoots; }
        }
        public int EngineTime
        {
            get
            {
                // The int cast truncates toward zero: built with engine time 100 and read 30.7
                // seconds later, this gives 30 and returns 130.
                int elapsedTimeInSeconds = (int)DateTime.Now.Subtract(m_instanceCreated).TotalSeconds;
                return m_engineTime + elapsedTimeInSeconds;
            }
        }

        public SnmpV3UsmCommonParameters()
            : this(new byte[0])
        { }

        public SnmpV3UsmCommonParameters(byte[] i_engineId)
            : this(i_engineId, 0, 0)
        { }

        public SnmpV3UsmCommonParameters(byte[] i_engineId, int i_engineBoots, int i_engineTime)
        {
            m_engineId = (byte[])i_engineId.Clone();
            m_engineBoots = i_engineBoots;
            m_engineTime = i_engineTime;
            m_instanceCreated = DateTime.Now;
        }

    }
}
