/*
 * Moves raw SBEP frames over a TetraCommPipe. SendRequest purges the pipe, sends a command through
 * SendMessage and reads one reply frame through ReceiveMessage; after a reply timeout it tries to
 * recover by reopening the port, rereading, draining and resending. SendMessage either trusts a
 * reliable pipe's byte count or waits for a one-byte ACK or NACK and resends on NACK.
 * ReceiveMessage reads a header, an optional extended length and the data, then checks an additive
 * checksum. All of these share the one pipe in InternalCommPipe, which exists only after CommPipe
 * has been given a TetraCommPipe.
 */
using System;
using System.Threading;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using System.IO.Ports;
using Pritatro.Common.LogUtility;


namespace Pritatro.Common.Communication
{
    public class SbepMessageExecutor:IMessageExecutor
    {
        /// <summary>
        /// This bounds the NACK resend loop in SendMessage: starting at 3, the counter reaches -1
        /// after the fourth send, so a command goes out at most four times.
        /// </summary>
        private readonly int RETRY_COUNTER = 3;
        /// <summary>
        /// The port and I/O methods check this before they touch InternalCommPipe; no code in this
        /// class sets it back to false.
        /// </summary>
        private bool _bHaveTransport;
        TetraCommPipe InternalCommPipe { get; set; }
        /// <summary>
        /// The setter accepts only a TetraCommPipe. Null or any other ICommunicationPipe is
        /// ignored, so a pipe assigned earlier stays in use. The getter returns null until a pipe
        /// has been accepted.
        /// </summary>
        public ICommunicationPipe CommPipe
        {
            get
            {
                return _bHaveTransport ? InternalCommPipe : null;
            }
            set
            {
                if (value is TetraCommPipe)
                {
                    InternalCommPipe = value as TetraCommPipe;
                    _bHaveTransport = true;
                }
            }
        }

        public SbepMessageExecutor(ICommunicationPipe commPipe)
        {
            
            // set the communicationpipe
            CommPipe = commPipe;
            
        }

        /// <summary>
        /// With no pipe the setter does nothing, so OpenPort returns false and sends and receives
        /// report a missing pipe or interface until CommPipe is assigned.
        /// </summary>
        public SbepMessageExecutor()
        {
            CommPipe = null;
        }

        public virtual void Setup()
        {
            if (_bHaveTransport == true)
            {
                InternalCommPipe.OpenPort();
            }

        }

        public virtual void TearDown()
        {
            if (_bHaveTransport == true)
            {
                InternalCommPipe.ClosePort();
            }

        }

        /// <summary>
        /// The value set here also decides whether SendRequest attempts timeout recovery, which is
        /// skipped when ReadTimeout equals TetraCommConstants.SHORT_WAIT_TIME_OUT.
        /// </summary>
        public void SetRxTimeoutTimer(int timeout)
        {
            if (_bHaveTransport == true)
            {
                InternalCommPipe.ReadTimeout = timeout;
            }
        }

        public bool OpenPort()
        {
            return _bHaveTransport ? InternalCommPipe.OpenPort() : false;
        }

        public void ClosePort()
        {
            if (_bHaveTransport == true)
            {
                InternalCommPipe.ClosePort();
            }
        }

        /// <summary>
        /// The reply is copied only up to the shorter length, so a 10-byte reply into an 8-byte
        /// buffer keeps the first 8 bytes. Any returned frame buffer is copied, including one with
        /// a bad checksum or a short data read, so the returned code must be checked.
        /// </summary>
        public TetraMsgOpResult SendAndReceiveMessage(bool bHaveCommand, byte[] sendMsgBuffer, bool bHaveReply, byte[] receiveMsgBuffer)
        {
            byte[] reply;
            TetraMsgOpResult result = SendRequest(bHaveCommand, sendMsgBuffer, bHaveReply, out reply);
            if (reply != null && receiveMsgBuffer != null)
            {
                Array.Copy(reply, receiveMsgBuffer, Math.Min(reply.Length, receiveMsgBuffer.Length));
            }
            return result;
        }
        /// <summary>
        /// A positive return from BuildCommandMessage counts as having a command to send, and
        /// msg.hasReply decides whether a reply is read. Neither the reply nor the result code is
        /// passed back to the caller.
        /// </summary>
        public void SendAndReceiveMessage(IMessage msg)
        {
            byte[] buffersend = null;
            byte[] bufferreceive = null;

            int iret = msg.BuildCommandMessage(buffersend);

            bool bHaveCommand = iret > 0;

            SendRequest(bHaveCommand,buffersend, msg.hasReply, out bufferreceive);
        }

        /// <summary>
        /// Each step runs only while operationOkay is still true, and retVal holds the code of the
        /// last step that ran. With bHaveCommand false only a reply is read; with bHaveReply false
        /// the result comes from the send alone.
        /// </summary>
        public TetraMsgOpResult SendRequest(bool bHaveCommand, byte[] msgBuffer, bool bHaveReply, out byte[] replyMessage)
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.Executor.SendRequest");
            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_RETURN_OK;
            bool operationOkay = true;
            replyMessage = null;


            // There is no early return here, so a later check can overwrite this code: a null
            // msgBuffer with bHaveCommand true reports SBEP_BAD_MESSAGE_BUFFER instead.
            if (_bHaveTransport == false)
            {
                retVal = TetraMsgOpResult.SBEP_COMM_PIPE_NULL;
                operationOkay = false;
            }

            // if we have a command
            if (bHaveCommand == true)
            {

                if (msgBuffer == null)
                {
                    retVal = TetraMsgOpResult.SBEP_BAD_MESSAGE_BUFFER;
                    operationOkay = false;
                }

                if (operationOkay == true)
                {
                    // Purging both directions first keeps leftover bytes from an earlier exchange
                    // from being read as part of this reply.
                    InternalCommPipe.PurgeInputBuffer();
                    InternalCommPipe.PurgeOutputBuffer();
                }


                // send the message
                if (operationOkay == true)
                {

                    retVal = SendMessage(msgBuffer, msgBuffer.Length);

                    if (retVal != TetraMsgOpResult.SBEP_RETURN_OK)
                    {
                        operationOkay = false;
                    }
                }
            }

            
            // receive the reply
            if (operationOkay == true)
            {
                // Only a timeout from this read can start the recovery below, because SendMessage
                // never returns SBEP_COMM_TIMEOUT.
                if (bHaveReply == true)
                {
                    retVal = ReceiveMessage(out replyMessage);
                }
            }

            //DO auto recovery for the fixed Timer Out issue.
            if (TetraMsgOpResult.SBEP_COMM_TIMEOUT == retVal && InternalCommPipe.ReadTimeout != TetraCommConstants.SHORT_WAIT_TIME_OUT)
            {
                // Recovery runs only after a reply timeout when the read timeout is not the short
                // one, so timeouts on short waits are simply reported. It reopens the port and
                // rereads; if that fails, it drains and logs buffered bytes, resends the same
                // command and reads once more. If every attempt fails, retVal stays
                // SBEP_COMM_TIMEOUT.
                TetraMsgOpResult recoverResult = TetraMsgOpResult.SBEP_RETURN_OK;
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!!Get SBEP Reply timeout, will try to close and re-open port");

                // Print the original command.
                LogCommand(msgBuffer);

                // Close and re-open port
                InternalCommPipe.ClosePort();
                // These two 500 ms sleeps, plus the 1000 ms sleep in the drain step, block the
                // calling thread for one to two seconds on top of the read timeouts.
                Thread.Sleep(500);
                InternalCommPipe.OpenPort();
                Thread.Sleep(500);

                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Re-Open port done, try to read reply...");

                // Try to read reply again....
                byte[] replyMessage2 = null;
                // A successful reread replaces both the reply and the returned code with OK.
                recoverResult = ReceiveMessage(out replyMessage2);
                if (recoverResult == TetraMsgOpResult.SBEP_RETURN_OK)
                {
                    string logstr = "!!!!!! Read reply after re-open port Successful: ";
                    foreach (byte ss in replyMessage2)
                    {
                        logstr += " ";
                        logstr += ss.ToString("X2");
                    }

                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error(logstr);
                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Set the command reply to data gotten after reopen...");

                    replyMessage = replyMessage2;
                    retVal = TetraMsgOpResult.SBEP_RETURN_OK;
                }
                else
                {
                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).
                        Error("!!!!!! Read reply after re-open port fail: {0}", recoverResult.ToString());

                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Try to read out all buffers...");
                    Thread.Sleep(1000);

                    // Up to 1000 buffered bytes are read only so they can be logged; they are
                    // never treated as the reply.
                    byte[] buffer2 = new byte[1000];
                    int resvLen = InternalCommPipe.ReceiveData(buffer2, 0, 1000);
                    string logStr2 = "!!!!!! Buffer data size: {0}, Buffer data: ";

                    for (int ss = 0; ss < resvLen; ss++)
                    {
                        logStr2 += " ";
                        logStr2 += buffer2[ss].ToString("X2");
                    }

                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error(logStr2, resvLen);

                    LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Re-send last command to radio...");

                    // The null check keeps Length from being read on a null buffer; in that case
                    // SendMessage returns SBEP_BAD_MESSAGE_BUFFER and the resend is logged as
                    // failed.
                    TetraMsgOpResult sendResult = SendMessage(msgBuffer, msgBuffer == null ? 0 : msgBuffer.Length);

                    if (sendResult == TetraMsgOpResult.SBEP_RETURN_OK)
                    {
                        LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Re-send last command successful, try to get reply...");

                        byte[] replyMessage3 = null;
                        // sendResult is reused for the reply read, so the failure log below
                        // reports the read error rather than the send result.
                        sendResult = ReceiveMessage(out replyMessage3);
                        if (sendResult == TetraMsgOpResult.SBEP_RETURN_OK)
                        {
                            string logstr = "!!!!!! Read reply after re-send last command Successful: ";
                            foreach (byte ss in replyMessage3)
                            {
                                logstr += " ";
                                logstr += ss.ToString("X2");
                            }

                            LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error(logstr);
                            LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("!!!!!! Set the command reply to data gotten after re-send last command...");

                            replyMessage = replyMessage3;
                            retVal = TetraMsgOpResult.SBEP_RETURN_OK;
                        }
                        else
                        {
                            LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).
                                Error("!!!!!! Read reply after re-send last command fail: {0}", sendResult.ToString());
                        }
                    }
                    else
                    {
                        LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).
                            Error("!!!!!! Re-send last command fail: {0}", sendResult.ToString());
                    }
                }
            }
            
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.Executor.SendRequest", "");
            return retVal;
        }

        /// <summary>
        /// Sends the first nLength bytes of data, so a length of 5 with an 8-byte array sends only
        /// 5 bytes. The input checks run in order and the last one that fails sets the code, so a
        /// missing transport outranks a bad buffer.
        /// </summary>
        internal TetraMsgOpResult SendMessage(byte[] data, int nLength)
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.Executor.SendMessage");
            int numBytes = 0;

            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_BAD_UINT16_VALUE;
            bool operationOkay = true;

            if (data == null)
            {
                operationOkay = false;
                retVal = TetraMsgOpResult.SBEP_BAD_MESSAGE_BUFFER;
            }

            if (data != null && nLength > data.Length)
            {
                operationOkay = false;
                retVal = TetraMsgOpResult.SBEP_BAD_MESSAGE_BUFFER;
            }

            if (_bHaveTransport == false)
            {
                operationOkay = false;
                retVal = TetraMsgOpResult.SBEP_COMM_INTERFACE_NULL;
            }

            // send the data
            if (operationOkay == true)
            {
                // On a reliable pipe the byte count from SendData is the only check: a negative
                // count means the write failed, and any other count different from nLength means a
                // partial write.
                if (InternalCommPipe.Reliable == true)
                {
                    numBytes = InternalCommPipe.SendData(data, 0, nLength);
                    if (numBytes != nLength)
                    {
                        retVal = numBytes < 0 ? TetraMsgOpResult.SBEP_COMM_INTERFACE_WRITE_FAILED : TetraMsgOpResult.SBEP_INCOMPLETE_WRITE;
                    }

                    else
                    {
                        retVal = TetraMsgOpResult.SBEP_RETURN_OK;
                    }

                }

                // if the communication pipe is not reliable, we need to check for acknowlege reply in data level.
                else
                {
                    // On an unreliable pipe each send is answered by one byte. ACK gives OK, NACK
                    // gives SBEP_ERROR_DEVICE_BUSY and a resend, and no byte or any other byte
                    // gives SBEP_NO_REPLY and ends the loop; a short or failed write breaks out at
                    // once.
                    int numretries = RETRY_COUNTER;
                    do
                    {

                        // play safe by purging the input buffer before we send our message and after a busy response comes back
                        InternalCommPipe.PurgeInputBuffer();
                        // Purging before every attempt keeps an ACK or NACK left from the previous
                        // try from being read as the answer to this one.
                        numBytes = InternalCommPipe.SendData(data, 0, nLength);

                        if (numBytes != nLength)
                        {
                            retVal = numBytes < 0 ? TetraMsgOpResult.SBEP_COMM_INTERFACE_WRITE_FAILED : TetraMsgOpResult.SBEP_INCOMPLETE_WRITE;
                            break;
                        }

                        //Wait for ACK or BSY
                        // check if we got anything back
                        byte[] buffer = new byte[1];
                        int recvLen = InternalCommPipe.ReceiveData(buffer, 0, 1);

                        if (recvLen == 0)
                        {
                            //we didnt get anything back, error
                            retVal = TetraMsgOpResult.SBEP_NO_REPLY;
                        }

                        //we got an ack, proceed ahead
                        else if (buffer[0] == SBEPSTReplyCode.SBEPST_ACK)
                        {
                            retVal = TetraMsgOpResult.SBEP_RETURN_OK;
                        }

                        //we got a busy response, back off and retry again
                        else if (buffer[0] == SBEPSTReplyCode.SBEPST_NACK)
                        {
                            retVal = TetraMsgOpResult.SBEP_ERROR_DEVICE_BUSY;
                        }

                        // anything else, we didnt get a valid response
                        else
                        {
                            retVal = TetraMsgOpResult.SBEP_NO_REPLY;
                        }

                        // The counter drops after every attempt, reaching 2, 1, 0 and -1 after the
                        // first to fourth sends, so a NACK on the fourth send leaves
                        // SBEP_ERROR_DEVICE_BUSY as the result.
                        numretries--;
                    }
                    //retry if we got a busy response earlier
                    while ((numretries >= 0) && (retVal == TetraMsgOpResult.SBEP_ERROR_DEVICE_BUSY));
                }
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.Executor.SendMessage", "");
            return retVal;
        }

        /// <summary>
        /// Byte 0 must have 0xF as its high nibble, and its low nibble gives a data length of 0 to
        /// 14. A low nibble of 0xF means header bytes 2 and 3 hold the length, high byte first. The
        /// returned buffer holds the header and then the data, and the sum of all its bytes must
        /// end in 0xFF.
        /// </summary>
        TetraMsgOpResult ReceiveMessage(out byte[] msgBuffer)
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.Executor.ReceiveMessage");
            // initialise count byte and accumulator
            int numBytes = 0;

            int messageLength = 0;
            int headInfoLength = 0;
            int dataLength = 0;
            

            // return value is OK by default
            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_RETURN_OK;
            bool operationOkay = true;
            msgBuffer = null;
            
            // buffer for rxing message header
            byte[] rxheaderpacket = new byte[4];

            // check if we have a valid transport
            if (_bHaveTransport == false)
            {
                operationOkay = false;
                retVal = TetraMsgOpResult.SBEP_COMM_INTERFACE_NULL;
            }

            // receive the first two bytes
            if (operationOkay == true)
            {
                numBytes = InternalCommPipe.ReceiveData(rxheaderpacket, 0, 2);


                // A count of 0 or 1 is reported as SBEP_COMM_TIMEOUT, which is what lets
                // SendRequest start recovery; a negative count is reported as a read failure.
                if (numBytes != 2)
                {
                    operationOkay = false;

                    if (numBytes >= 0)
                    {
                        retVal = TetraMsgOpResult.SBEP_COMM_TIMEOUT;
                    }
                    else if (numBytes < 0)
                    {
                        retVal = TetraMsgOpResult.SBEP_COMM_INTERFACE_READ_FAILED;
                    }
                }
            }

            // we have atleast the first two bytes
            if (operationOkay == true)
            {
                messageLength += 2;
            }

            // A first byte such as 0x3A fails this test and is reported as SBEP_NAK after both
            // header bytes are logged; the rest of the frame is not read.
            if ((operationOkay == true)&&((rxheaderpacket[0] & 0xF0) != 0xF0 ))
            {
                operationOkay = false;
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).
                    Error("Invalid message header in SBEPExecutor.ReceiveMessage: {0}, {1}", rxheaderpacket[0].ToString(), rxheaderpacket[1].ToString());
                retVal = TetraMsgOpResult.SBEP_NAK;
            }

            // Example: 0xF3 gives dataLength 3 and a 5-byte buffer; 0xFF followed by 0x01 0x04 at
            // indices 2 and 3 gives 260 and a 264-byte buffer.
            if (operationOkay == true)
            {
                //check what the data length is
                dataLength = rxheaderpacket[0] & 0x0F;

                // if 4 bit length is 1111, then we need to rx 2 more bytes to read how much data is expected
                // (not including header, CS)
                if ((dataLength & 0x0F) == 0x0F)
                {

                    // These bytes fill indices 2 and 3 of the same 4-byte array, so messageLength
                    // becomes 4 and all four header bytes are copied into the result.
                    numBytes = InternalCommPipe.ReceiveData(rxheaderpacket, 2, 2);

                    if (numBytes != 2)
                    {
                        operationOkay = false;

                        // got none or only part of the bytes, usually means comm timeout
                        if (numBytes >= 0)
                        {
                            retVal = TetraMsgOpResult.SBEP_COMM_TIMEOUT;
                            
                        }
                        else if (numBytes < 0)
                        {
                            retVal = TetraMsgOpResult.SBEP_COMM_INTERFACE_READ_FAILED;
                        }
                        
                    }

                    if (operationOkay == true)
                    {
                        //we have another 2 bytes, update the length counter
                        messageLength += 2;

                        //update the data length
                        dataLength = (rxheaderpacket[2] << 8) | rxheaderpacket[3];
                    }

                }

                // The buffer is allocated before the data read, so after a short or failed read
                // the caller still gets a partly filled buffer along with the error code.
                if (operationOkay == true)
                {

                    // initialise buffer length to head and data
                    msgBuffer = new byte[(messageLength + dataLength)];

                    // copy data into outgoing buffer
                    System.Array.Copy(rxheaderpacket, msgBuffer, messageLength);

                    // receive data now into buffer after the head info
                    numBytes = InternalCommPipe.ReceiveData(msgBuffer, messageLength, dataLength);

                }
            }

            // did we get the expected length back?
            if ((operationOkay == true)&&(numBytes != dataLength))
            {
                // numBytes now holds the data-read count; any non-negative mismatch with the
                // announced length counts as a timeout.
                operationOkay = false;

                //timeout, or only part of the data came
                if (numBytes >= 0)
                {
                    retVal = TetraMsgOpResult.SBEP_COMM_TIMEOUT;
                }

                //read failed 
                else if (numBytes < 0)
                {
                    retVal = TetraMsgOpResult.SBEP_COMM_INTERFACE_READ_FAILED;
                }
                
            }

            //perform checksum on the message
            if (operationOkay == true)
            {
                // do checksum
                int sum = 0;
                // Example: the frame F1 10 FE sums to 0x1FF, whose low byte is 0xFF, so it passes;
                // any other low byte gives SBEP_CORRUPT_CHECKSUM, and the buffer is still
                // returned.
                for (int i = 0; i < msgBuffer.Length; i++)
                {
                    sum += msgBuffer[i];
                }

                if ((sum & 0xff) != 0xff)
                {
                    retVal = TetraMsgOpResult.SBEP_CORRUPT_CHECKSUM;
                    
                }

            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.Executor.ReceiveMessage", "");
            return retVal;
        }

        /// <summary>
        /// At most 22 bytes are logged: after index 21 is appended, the i &gt; 20 test adds " ..."
        /// and stops, even when the buffer is exactly 22 bytes long. A null buffer logs only the
        /// prefix.
        /// </summary>
        private void LogCommand(byte[] msgBuffer)
        {
            string readCommand = "!!!!!!! The SBEP Command is: ";

            for (int i = 0; msgBuffer != null && i < msgBuffer.Length; i++ )
            {
                readCommand += " ";
                readCommand += msgBuffer[i].ToString("X2");

                if (i > 20)
                {
                    readCommand += " ...";
                    break;
                }
            }

            LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error(readCommand);
        }




    }


}
