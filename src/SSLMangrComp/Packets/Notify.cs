/*
 * Parses a received notify message from raw bytes into properties and turns it into name/value
 * rows for display. The constructor reads an optional two-byte length prefix, the message ID, a
 * two-byte dialog ID, then a run of tag-length-value fields, filling properties by tag; the first
 * entity tag sets EntityType and Entities and later ones become NotifyAttribute entries. getData
 * hands back the original bytes, and GetAllParameters sizes its table from which optional fields
 * were found.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SSLMangrComp.Packets
{
    public class Notify : PacketBase
    {
        /// <summary>
        /// The array passed to the constructor, kept as given; getData returns this same array.
        /// </summary>
        public Byte[] Data { get; set; }
        /// <summary>
        /// 0 when the message has no length prefix; getPacketDescription reports those as
        /// unreliable.
        /// </summary>
        public UInt16 MessageLength { get; set; }
        public UInt32 Expires { get;  set; }
        public SubscriptionState SubscriptionState { get;  set; }
        public EntitiesTypes EntityType { get;  set; }
        public String Entities { get;  set; }
       

        private List<NotifyAttribute> attributes = new List<NotifyAttribute>();

        public void AddAtribute(NotifyAttribute a)
        {
            attributes.Add(a);
        }

        /// <summary>
        /// lengthbytes is the size of the length prefix and must be 0 or 2; any other value throws
        /// ArgumentException before data is read.
        /// </summary>
        public Notify(Byte[] data, UInt16 lengthbytes)
        {
            if (lengthbytes == 0 || lengthbytes == 2)
            {
                if (lengthbytes == 0)
                    MessageLength = 0;
                else
                    MessageLength = BitConverter.ToUInt16(data, 0);
                       
                Data = data;
                MessageID = data[lengthbytes];
                // With lengthbytes 2 the layout is length at 0-1, message ID at 2, dialog ID at
                // 3-4, and tags start at 5; with 0 everything shifts down by two.
                DialogID = BitConverter.ToUInt16(data, lengthbytes + 1);

                int counter = lengthbytes + 3;
                Boolean entitiesSet = false;

                // Each field is a tag byte, a length byte, then the value; a field whose length
                // runs past the end throws from indexing or GetString, and that exception leaves
                // the constructor.
                while (counter < data.Length)
                {
                    switch (data[counter])
                    {
                        case (byte)TlvTags.Subscription_State:
                            // This tag always consumes three bytes: the length byte isn't read and
                            // the state is the single byte after it.
                            SubscriptionState = (SubscriptionState)data[counter + 2];
                            counter = counter + 3;
                            break;
                        case (byte)TlvTags.Expiry:
                            //exprires value
                            long exprTemp = 0;
                            // Value bytes are least significant first, for any length; bytes 0x2C
                            // 0x01 give 44 + 1*256 = 300 seconds. Only the low 32 bits survive the
                            // cast to uint.
                            for (int i = 0; i < data[counter + 1]; i++)
                                exprTemp += data[counter + 2 + i] * (long)Math.Pow(2, i * 8);
                            Expires = (uint)exprTemp;
                            counter = counter + data[counter + 1] + 2;
                            break;
                        case (byte)TlvTags.DeviceID:
                        case (byte)TlvTags.DeviceName:
                        case (byte)TlvTags.UserName:
                        case (byte)TlvTags.IPv4Subnet:
                        case (byte)TlvTags.TalkGroup_ID:
                        case (byte)TlvTags.IDX_AddressOfRecord:
                        case (byte)TlvTags.ExtendedAttribute:
                            // Only the first entity tag other than IDX_AddressOfRecord fills
                            // EntityType and Entities; later entity tags, and IDX_AddressOfRecord
                            // wherever it appears, are kept as attributes.
                            if (!entitiesSet && data[counter] != (byte)TlvTags.IDX_AddressOfRecord)
                            {
                                EntityType = (EntitiesTypes)data[counter];
                                int length = data[counter + 1];
                                // The length is a byte count and the text is UTF-16, so a length
                                // of 4 decodes two characters.
                                Entities = Encoding.Unicode.GetString(data, counter + 2, length);
                                entitiesSet = true;
                                counter = counter + data[counter + 1] + 2;
                            }
                            else
                            {
                                NotifyAttribute nap = new NotifyAttribute();
                                nap.AttributeType = (AttributeTypes)data[counter];
                                int length = data[counter + 1];
                                nap.Attribute = Encoding.Unicode.GetString(data, counter + 2, length);
                                this.AddAtribute(nap);
                                counter = counter + data[counter + 1] + 2;
                            }
                            break;
                        case (byte)TlvTags.Event:
                            {
                                int length = data[counter + 1];
                                // Assigning through the Event property maps the codes "0", "1" and
                                // "2" to names.
                                Event = Encoding.Unicode.GetString(data, counter + 2, length);
                                counter = counter + data[counter + 1] + 2;
                            }
                            break;
                        default:
                            // An unknown tag aborts parsing; PacketFactory catches this and
                            // returns null.
                            throw new ArgumentException("Invalid packet!!!");
                    }
                }
            }
            else
                throw new ArgumentException("Invalid lengthbytes!!!");
        }

        public override byte[] getData()
        {
            return Data;
        }

        public override string getPacketDescription()
        {
            // Judged by the length prefix, while the Reliable row in GetAllParameters is judged by
            // message ID.
            return MessageLength == 0 ? "Unreliable Notify Message" : "Reliable Notify Message";
        }

        public override String[,] GetAllParameters()
        {
            // The count must equal the rows written below: five fixed rows, plus one for Event,
            // two for the entity, one per attribute and one for a length prefix. A reliable notify
            // with an entity, an event and one attribute needs 5+1+2+1+1 = 10.
            int NoOfParameters = 5 + (string.IsNullOrEmpty(Event) ? 0 : 1) + (EntityType == EntitiesTypes.Unknown ? 0 : 2) + attributes.Count;
            if (MessageLength != 0)
                NoOfParameters++;

            String[,] Parameters = new string[NoOfParameters, 2];
            int i = 0;

            if (MessageLength != 0)
            {
                Parameters[i, 0] = "Message Length";
                Parameters[i++, 1] = this.MessageLength.ToString();
            }
            Parameters[i, 0] = "Message ID";
            Parameters[i++, 1] = this.m_messageID.ToString();
            Parameters[i, 0] = "Dialog ID";
            Parameters[i++, 1] = this.m_dialogID.ToString();
            Parameters[i, 0] = "Expires (seconds)";
            Parameters[i++, 1] = this.Expires.ToString();
            Parameters[i, 0] = "Reliable ";
            // True for any message ID other than NotifyUnreliable.
            Parameters[i++, 1] = (m_messageID != (byte)MessageType.NotifyUnreliable) ? true.ToString() : false.ToString();
            Parameters[i, 0] = "Subscription State";
            Parameters[i++, 1] = this.SubscriptionState.ToString();
            if (EntityType != EntitiesTypes.Unknown)
            {
                Parameters[i, 0] = "Entity Type";
                Parameters[i++, 1] = this.EntityType.ToString();
                Parameters[i, 0] = "Entity";
                Parameters[i++, 1] = this.Entities;
            }
            if (!string.IsNullOrEmpty(Event))
            {
                Parameters[i, 0] = "Event";
                Parameters[i++, 1] = this.Event;
            }
            foreach (NotifyAttribute atr in attributes)
            {
                Parameters[i, 0] = "Attribute(" + atr.AttributeType.ToString() + ")";
                Parameters[i++, 1] = atr.Attribute;
            }
            return Parameters;
        }

        /// <summary>
        /// Backing field of Event; writing it directly skips the code-to-name mapping.
        /// </summary>
        public string ev;
        public string Event
        {
            get
            {
                return ev;
            }
            set
            {
                // Codes 0, 1 and 2 become Ack, Present and Absent; any other text, null included,
                // is stored as is.
                switch (value)
                {
                    case "0": ev = "Ack";
                        break;
                    case "1": ev = "Present";
                        break;
                    case "2": ev = "Absent";
                        break;
                    default: ev = value; 
                        break;
                }
            }
        }
    }
}
