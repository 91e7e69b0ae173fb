/*
 * Encodes a reliable subscription request and describes it for display. The wire form is the
 * message ID, the two-byte dialog ID, an expiry field when the expiry isn't negative, the TCP port
 * field, the entity field tagged by the entity type, and the events field. Refresh and cancel
 * requests are new packets copying this one's dialog ID, port, entity and events, with only the
 * expiry and subscription kind changed.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace SSLMangrComp.Packets
{
    class ReliableSubscriptionPacket : SubscriptionPacket
    {
        #region privateVariables
        /// <summary>
        /// Filled from LinkManager's listener port and encoded as four bytes.
        /// </summary>
        private int m_tcpPort;
        #endregion

        #region constructor
        public ReliableSubscriptionPacket(UInt16 dialogID, int tcpPort, int expiry, EntitiesTypes entitiesType, string entityValues, string events)
        {
            m_messageID = (byte)MessageType.SubscribeReliable;
            m_dialogID = dialogID;
            m_tcpPort = tcpPort;
            m_expiry = expiry;
            m_entitiesType = entitiesType;
            m_entitiesValue = entityValues;
            m_eventsValue = events;

            // A positive expiry makes a normal subscription and 0 or below a one-time one; refresh
            // and cancel overwrite this afterwards.
            if ( expiry > 0 )
                m_subscriptionType = SubscribtionType.Subscription;
            else
                m_subscriptionType = SubscribtionType.OneTimeSubscription;
        }
        #endregion

        public override byte[] getData()
        {
           MemoryStream dataBuffer = new MemoryStream();

            dataBuffer.WriteByte(m_messageID);
            dataBuffer.Write(BitConverter.GetBytes(m_dialogID), 0, 2);

            // Sent whenever expiry is 0 or more, so one-time and cancel requests carry an expiry
            // of 0; only a negative value leaves the field out.
            if (m_expiry >= 0)
                EncodeTLV(dataBuffer, (byte)TlvTags.Expiry, BitConverter.GetBytes(m_expiry));

            EncodeTLV(dataBuffer, (byte)TlvTags.TcpPort, BitConverter.GetBytes(m_tcpPort));
            // The entity type's own value is the tag, as with the entity tags Notify reads.
            EncodeTLV(dataBuffer, (byte)m_entitiesType, m_entitiesValue);
            EncodeTLV(dataBuffer, (byte)TlvTags.Event, m_eventsValue);

            return dataBuffer.ToArray();
        }

        public override string getPacketDescription()
        {
            switch (m_subscriptionType)
            {
                case SubscribtionType.Subscription:
                    return "Reliable Subscription Message";
                case SubscribtionType.RefreshSubscription:
                    return "Reliable Refresh Subscription Message";
                case SubscribtionType.CancelSubscription:
                    return "Reliable Cancel Subscription Message";
                case SubscribtionType.OneTimeSubscription:
                    return "Reliable One-Time Subscription Message";
                default:
                    return "Unknown";
            }
        }

        public override String[,] GetAllParameters()
        {
            // An entity type outside the five named cases leaves the value cell at [4, 1] null.
            String[,] Parameters = new string[7, 2];
            Parameters[0, 0] = "Message ID";
            Parameters[0, 1] = this.m_messageID.ToString();
            Parameters[1, 0] = "Dialog ID";
            Parameters[1, 1] = this.m_dialogID.ToString();
            Parameters[2, 0] = "TCP Port Number";
            Parameters[2, 1] = this.m_tcpPort.ToString();
            Parameters[3, 0] = "Expiry (seconds)";
            Parameters[3, 1] = this.m_expiry.ToString();
            Parameters[4, 0] = "Entities type";
            switch (this.m_entitiesType)
            {
                case EntitiesTypes.DeviceID:
                    Parameters[4, 1] = "Device ID";
                    break;
                case EntitiesTypes.DeviceName:
                    Parameters[4, 1] = "Device Name";
                    break;
                case EntitiesTypes.UserName:
                    Parameters[4, 1] = "User Name";
                    break;
                case EntitiesTypes.IPv4:
                    Parameters[4, 1] = "IPv4 Address";
                    break;
                case EntitiesTypes.TalkGroupID:
                    Parameters[4, 1] = "TalkGroup ID";
                    break;
            }
            Parameters[5, 0] = "Entities Values";
            Parameters[5, 1] = this.m_entitiesValue;
            Parameters[6, 0] = "Events";
            Parameters[6, 1] = this.m_eventsValue;

            return Parameters;
        }

        public override SubscriptionPacket CreateRefreshSubscription(int newExpiry)
        {
            // The constructor picks Subscription or OneTimeSubscription from newExpiry and the
            // lines below replace it; Type is copied because the constructor doesn't set it.
            ReliableSubscriptionPacket refreshedPacket = new ReliableSubscriptionPacket(m_dialogID, m_tcpPort, newExpiry, m_entitiesType, m_entitiesValue, m_eventsValue);
            refreshedPacket.Type = Type;
            refreshedPacket.m_subscriptionType = SubscribtionType.RefreshSubscription;

            return refreshedPacket;
        }

        public override SubscriptionPacket CreateCancelSubscription()
        {
            // With expiry 0 the cancel request still carries an expiry field of value 0.
            ReliableSubscriptionPacket cancelpacket = new ReliableSubscriptionPacket(m_dialogID, m_tcpPort, 0, m_entitiesType, m_entitiesValue, m_eventsValue);
            cancelpacket.Type = Type;
            cancelpacket.m_subscriptionType = SubscribtionType.CancelSubscription;

            return cancelpacket;
        }
    }
}
