/*
 * Chooses a packet class by the message ID byte that follows the length prefix: both notify kinds
 * are parsed by Notify, a keep-alive ack gets only its message and dialog IDs, and any other ID
 * yields null. A notify that fails to parse is written to the console and also yields null.
 */
using System;

namespace SSLMangrComp.Packets
{
    public static class PacketFactory
    {
        public static PacketBase GetPacket(Byte[] data, UInt16 lengthbytes)
        {
            PacketBase retPacket = null;
            switch (data[lengthbytes])
            {
                case (Byte)MessageType.NotifyUnreliable:
                case (Byte)MessageType.NotifyReliable:
                    try
                    {
                        retPacket = new Notify(data, lengthbytes);
                    }
                    catch (Exception ex)
                    {
                        Console.Write("Invalid Notify packet recived!\n\nDetails: " + ex.Message, "Error");
                        retPacket = null;
                    }
                    break;
                // A keep-alive request ID isn't matched here and falls through to null.
                case KeepAlive.AckMessageID:
                    KeepAlive kp = new KeepAlive();
                    kp.MessageID = data[lengthbytes];
                    kp.DialogID = BitConverter.ToUInt16(data, lengthbytes + 1);
                    return kp;
            }
            return retPacket;
        }
    }
}
