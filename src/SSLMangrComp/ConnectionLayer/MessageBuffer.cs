using System;
using System.Linq;

namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// Message returns only the string given to the constructor. The parameterless constructor
    /// leaves it null.
    /// </summary>
    class ServerException : Exception
    {
        private String m_message;

        public ServerException() { }
        public ServerException(String message)
        {
            m_message = message;
        }

        public override string Message
        {
            get
            {
                return m_message;
            }
        }
    }

    /// <summary>
    /// Used primarily for the TLS connection to dissect incoming messages that might have been 
    /// packaged improperly from our end or could have been delivered out of order on their end before our
    /// encryption/decryption framework can take over.
    /// </summary>
    class MessageBuffer
    {
        /// <summary>
        /// Circular buffer state. sp is the index of the first stored byte and ep the index where
        /// the next byte is written. sp == ep means empty.
        /// </summary>
        int maxlen;
        int sp = 0;
        int ep = 0;
        protected byte[] buff;

        // returns whatever byte from the buffer without changing the buffer 
        // (your actual resaponsibility is checking for 
        // sufficient amount of data in the buffer)
        private byte this[int i]
        {
            get
            {
                lock (buff)
                {
                    if (i >= Length)
                        throw new System.ApplicationException("Attempt to reach out outside of the buffer");
                    // Wraps past the array end. For example, maxlen 5, sp 4 and i 2 read buff[1].
                    if (i + sp < maxlen)
                        return buff[i + sp];
                    return buff[i + sp - maxlen];
                }
            }
        }

        public MessageBuffer(int maxlen)
        {
            this.maxlen = maxlen + 1; // one byte stays free, else a full buffer would read as empty
            buff = new byte[this.maxlen];
        }

        /// <summary>
        /// Adds the specified data to the end of the buffer.
        /// </summary>
        /// <param name="msgPart">the incoming data</param>
        /// <param name="length">number of bytes to append</param>
        public void Add(byte[] msgPart, int length)
        {
            // Null input, a non-positive length, or a length beyond the array is ignored without
            // error.
            if (msgPart == null ||
                msgPart.Length < length ||
                length < 1)
                return;

            lock (buff)
            {
                // At least one slot must stay free after adding. With maxlen 2049 and 2040 bytes
                // stored, up to 8 more bytes fit and 9 throws.
                if (maxlen - Length <= length)
                {
                    //should never happen,
                    // since all messages wil be reassembled before getting to the messagebuffer
                    throw new System.ApplicationException("Message won't fit in buffer.");
                }

                // The first copy fills up to the array end, and the second copy wraps the rest to
                // index 0.
                Array.Copy(msgPart, 0, buff, ep,
                    maxlen - ep > length ?
                    length :
                    maxlen - ep);
                if (maxlen - ep < length)
                    Array.Copy(msgPart, maxlen - ep, buff, 0,
                        length - (maxlen - ep));

                // For example, maxlen 10, ep 8 and length 5 give ep 3.
                ep = (ep + length) % maxlen;
            }
        }

        //adds the entire message to the end
        public void Add(byte[] msgPart)
        {
            Add(msgPart, msgPart.Length);
        }

        //number of bytes in the buffer
        private int Length
        {
            get
            {
                lock (buff)
                {
                    if (ep < sp)
                        return ep + (maxlen - sp);

                    return ep - sp;
                }
            }
        }

        //returns a header
        private byte[] Peek(int size)
        {
            byte[] res;

            lock (buff)
            {
                // Peek returns null instead of throwing when too few bytes are stored. It never
                // moves sp.
                if (size > Length)
                    return null;

                res = new byte[size];
                Array.Copy(buff, sp, res, 0,
                    sp + size > maxlen ?
                    maxlen - sp : size);
                if (sp + size > maxlen)
                {
                    int balance = size - (maxlen - sp);

                    Array.Copy(buff, 0, res, maxlen - sp, balance);
                }
            }
            return res;
        }

        private byte[] Get(int size)
        {
            byte[] res;

            lock (buff)
            {
                if (size > Length)
                    throw new System.ApplicationException("not enough data in the buffer");

                res = new byte[size];
                Array.Copy(buff, sp, res, 0,
                    sp + size > maxlen ?
                    maxlen - sp :
                    size);

                if (sp + size > maxlen)
                {
                    int balance = size - (maxlen - sp);

                    Array.Copy(buff, 0, res, maxlen - sp, balance);

                    sp = balance;
                }
                else
                {
                    sp += size;
                    // A read that ends exactly at the array end leaves sp == maxlen, and the
                    // modulo resets it to 0.
                    sp %= maxlen;
                }
            }

            return res;
        }

        //returns the Reliable Notify Message
        public byte[] GetReliableNotifyMessage()
        {
            // The lock is held across Length, Peek and Get, so no other thread consumes data
            // between the size check and the read. The lock is reentrant, so the nested locks do
            // not block.
            lock (buff)
            {
                if (Length < 6)
                    return null;

                // A frame is a 2-byte length in machine byte order, followed by that many bytes.
                // The returned array includes the prefix. A prefix of 10 needs 12 stored bytes and
                // returns 12. Fewer than 6 stored bytes always returns null.
                UInt16 packetSize = BitConverter.ToUInt16(Peek(2), 0);
                if (Length < packetSize + 2)
                    return null;

                return Get(packetSize + 2);
            }
        }
    }
}
