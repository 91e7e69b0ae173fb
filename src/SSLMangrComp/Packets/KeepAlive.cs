using System;

namespace SSLMangrComp.Packets
{
    /// <summary>
    /// KeepAlive packet is sent by Client to check the presence server activity. Sending KeepAlive packet is usefull for 
    /// client to protect itself from inactive and dead end NAT connection. This type of packet takes advantage of NAT device 
    /// activity time out detection technology. The packet can be sent by Client based on configuration file (E.g. Every 100 second)
    /// The client configured by PN address only can send this type of packet.
    /// </summary>
    public class KeepAlive : PacketBase
    {
        /// <summary>
        /// Any message ID other than 10 reads back as Ack.
        /// </summary>
        internal const byte RequestMessageID = 10;
        internal const byte AckMessageID = 11;

        public KeepAliveType KeepAliveType {
            get {
                return m_messageID == RequestMessageID ? 
                    KeepAliveType.Request : KeepAliveType.Ack;
            }
            set {
                m_messageID = value == KeepAliveType.Request ? 
                    RequestMessageID : AckMessageID;
            }
        }
                 
        public override byte[] getData()
        {
            byte[] data = new byte[3];

            data[0] = m_messageID;
            // The dialog ID is written low byte first, so 300 becomes 44 then 1.
            data[1] = (byte)(m_dialogID % 256);
            data[2] = (byte)((m_dialogID - (m_dialogID % 256)) / 256);
            return data;
        }

        public override string getPacketDescription()
        {
            return "KeepAlive " + KeepAliveType.ToString();
        }

        public override String[,] GetAllParameters()
        {
            // There is one row each for message ID, dialog ID and type.
            String[,] Parameters = new string[3, 2];
            int i = 0;
            Parameters[i, 0] = "Message ID";
            Parameters[i++, 1] = this.m_messageID.ToString();
            Parameters[i, 0] = "Dialog ID";
            Parameters[i++, 1] = this.m_dialogID.ToString();
            Parameters[i, 0] = "Type";
            Parameters[i++, 1] = KeepAliveType.ToString();
            return Parameters;
        }
    }
}
