/*
 * Sends raw command bytes over a TetraCommPipe and reads back one reply, with two reply framings.
 * SendRequest checks the pipe, opens the port, clears stale input, writes the whole command and
 * then calls the subclass's ReceiveReply. ReceiveReply pulls bytes through Receive under
 * ReadTimeout. RPExecutor reads a three-byte header and then the body length it names, while
 * ATExecutor reads byte by byte until a final result line. SendRequest never closes the port;
 * ClosePort does that.
 */
using System.Collections.Generic;
using System.Text;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Sends a command over the radio's serial pipe, opening it when needed, and reads the reply.
    /// </summary>
    public abstract class TetraPipeExecutor
    {
        protected TetraPipeExecutor()
        {
            // Every executor starts with the 3000 ms default. ATExecutor's timed SendRequest
            // replaces it for one call only.
            ReadTimeout = TetraCommConstants.DEFAULT_TIMEOUT;
        }

        public TetraCommPipe TransportPipe { get; set; }

        /// <summary>Milliseconds to wait for a reply.</summary>
        public int ReadTimeout { get; set; }

        public void ClosePort()
        {
            if (TransportPipe != null)
            {
                TransportPipe.ClosePort();
            }
        }

        public TetraMsgOpResult SendRequest(bool hasCommand, byte[] command, bool hasReply, out byte[] reply)
        {
            reply = null;
            // A missing pipe is returned as a result rather than thrown, and reply stays null.
            if (TransportPipe == null)
            {
                return TetraMsgOpResult.NULL_REFERENCE_ERROR;
            }
            if (!TransportPipe.OpenPort())
            {
                return TetraMsgOpResult.FailedToOpenPort;
            }

            if (hasCommand)
            {
                // Clearing input first stops bytes left over from an earlier exchange from being
                // read as this command's reply. command must not be null here, because its Length
                // is read.
                TransportPipe.PurgeInputBuffer();
                // A short write counts as a failure, and no retry is made.
                if (TransportPipe.SendData(command, 0, command.Length) != command.Length)
                {
                    return TetraMsgOpResult.SBEP_COMM_INTERFACE_WRITE_FAILED;
                }
            }
            // With hasReply false the call returns OK as soon as the write ends, and reply stays
            // null.
            return hasReply ? ReceiveReply(out reply) : TetraMsgOpResult.OK;
        }

        protected abstract TetraMsgOpResult ReceiveReply(out byte[] reply);

        /// <summary>Reads exactly <paramref name="buffer"/>'s length within the read timeout.</summary>
        protected bool Receive(byte[] buffer)
        {
            // Each read pushes this executor's timeout onto the pipe, which overwrites any timeout
            // set on the pipe elsewhere.
            TransportPipe.ReadTimeout = ReadTimeout;
            // Fewer bytes than the buffer length gives false, even if some bytes arrived.
            return TransportPipe.ReceiveData(buffer, 0, buffer.Length) == buffer.Length;
        }
    }

    /// <summary>
    /// RP frames: [00][length, 16-bit big-endian][message id][parameters], the length counting from the message id.
    /// </summary>
    public class RPExecutor : TetraPipeExecutor
    {
        protected override TetraMsgOpResult ReceiveReply(out byte[] reply)
        {
            reply = null;
            byte[] header = new byte[3];
            if (!Receive(header))
            {
                return TetraMsgOpResult.FailedToReceiveReply;
            }
            // A wrong first byte fails at once. The rest of the frame stays in the input until the
            // next SendRequest with a command purges it.
            if (header[0] != RPConstants.RP_MESSAGE_TYPE)
            {
                return TetraMsgOpResult.TETRA_MSG_INCORRECT_REPLY;
            }

            // Example: header 00 01 04 gives (1 << 8) | 4 = 260 body bytes, so the returned reply
            // is 263 bytes.
            byte[] body = new byte[(header[1] << 8) | header[2]];
            if (!Receive(body))
            {
                return TetraMsgOpResult.FailedToReceiveReply;
            }
            // The reply keeps the header, so the message id sits at index 3.
            reply = new byte[header.Length + body.Length];
            header.CopyTo(reply, 0);
            body.CopyTo(reply, header.Length);
            return TetraMsgOpResult.OP_SUCCESS;
        }
    }

    /// <summary>
    /// AT commands: the reply is read up to its final result line (OK, ERROR or +CME ERROR).
    /// </summary>
    public class ATExecutor : TetraPipeExecutor
    {
        private const int BufferSize = 4096, LargeBufferSize = 65536;

        public bool UseLargeBuffer { get; set; }

        public TetraMsgOpResult SendRequest(bool hasCommand, byte[] command, bool hasReply, out byte[] reply, int timeout)
        {
            // The previous timeout is restored in finally, even if the send throws.
            int defaultTimeout = ReadTimeout;
            ReadTimeout = timeout;
            try
            {
                return SendRequest(hasCommand, command, hasReply, out reply);
            }
            finally
            {
                ReadTimeout = defaultTimeout;
            }
        }

        protected override TetraMsgOpResult ReceiveReply(out byte[] reply)
        {
            reply = null;
            List<byte> received = new List<byte>();
            byte[] next = new byte[1];
            int lineStart = 0;
            while (received.Count < (UseLargeBuffer ? LargeBufferSize : BufferSize))
            {
                if (!Receive(next))
                {
                    return TetraMsgOpResult.FailedToReceiveReply;
                }
                received.Add(next[0]);
                // A line is examined only when its LF arrives. Until then, bytes keep piling up
                // toward the size cap.
                if (next[0] != 0x0A)
                {
                    continue;
                }

                // Trim drops the CR, so "OK\r\n" matches "OK". Echo and data lines fail the test
                // but stay in received.
                string line = Encoding.ASCII.GetString(received.ToArray(), lineStart, received.Count - lineStart).Trim();
                lineStart = received.Count;
                if (line == "OK" || line == "ERROR" || line.StartsWith("+CME ERROR"))
                {
                    // The reply holds everything read, echo and data lines included, up to and
                    // including the result line.
                    reply = received.ToArray();
                    return TetraMsgOpResult.OK;
                }
            }
            // Reaching the cap without a result line gives this result, and reply stays null.
            return TetraMsgOpResult.BUFFER_SIZE_MISMATCH;
        }
    }
}
