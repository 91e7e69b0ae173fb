/*
 * Asks the radio for its terminal identity and decodes the confirm into a terminal type, a
 * control-head serial number and a die ID. ExecuteMessage builds a four-byte request, sends it
 * expecting a reply, keeps a copy of the raw reply, then hands it to ParseReplyMessage. The parser
 * reads byte 12 for the ID size and terminal type; for a mobile terminal it walks on to a serial
 * number and a die ID checked against RPIDMask, otherwise it hex-formats sixteen bytes as the die
 * ID. Results are exposed through read-only properties and OperationResult.
 */
using System;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class RPTerminalIDRequest : RPBaseMessage
    {
        private RPTerminalType _terminalType;
        private string _chSN;
        private string _chDieID;
        
        /// <summary>
        /// Copy of the full reply taken before parsing, so it is available even when parsing fails;
        /// stays null if the send fails.
        /// </summary>
        private byte[] _rawData;

        /// <summary>
        /// Constructor.
        /// </summary>
        public RPTerminalIDRequest()
        {
            // Serial number starts empty and die ID null, and they keep these values until a reply
            // is parsed.
            _terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            _chSN = string.Empty;
            _chDieID = null;
        }

        public RPTerminalIDRequest(ICommunicationPipe transPipe)
        {
            this.TransportPipe = transPipe;
            _terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            _chSN = string.Empty;
            _chDieID = null;
        }

        /// <summary>
        /// Terminal type
        /// </summary>
        public RPTerminalType TerminalType
        {
            get
            {
                return _terminalType;
            }
        }

        /// <summary>
        /// Control head serial number
        /// </summary>
        public string ControlHeadSN
        {
            get
            {
                return _chSN;
            }
        }

        /// <summary>
        /// Control Head DIE ID
        /// </summary>
        public string ControlHeadDieID
        {
            get
            {
                return _chDieID;
            }
        }

        /// <summary>
        /// The raw data
        /// </summary>
        public byte[] RawData
        {
            get
            {
                return _rawData;
            }
        }

        /// <summary>
        /// Execute the message
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("RPProtocol.TerminalIDRequest");
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            BuildCommandMessageInternal();
            // Both flags are passed as literal true rather than HasCommand and hasReply.
            enumResult = Executor.SendRequest(true, MyCommandBuffer, true, out _myReplyMessageBuffer);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }
            if (bResult)
            {
                // Copied before parsing so RawData is a separate array from _myReplyMessageBuffer.
                _rawData = new byte[_myReplyMessageBuffer.Length];
                Array.Copy(_myReplyMessageBuffer, _rawData, _myReplyMessageBuffer.Length);
                enumResult = ParseReplyMessage(_myReplyMessageBuffer);
            }
            this.OperationResult = enumResult;
            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("RPProtocol.TerminalIDRequest", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            TetraMsgOpResult enumResult = TetraMsgOpResult.OP_SUCCESS;
            // Layout: [0] message type, [1..2] count of bytes that follow (0, 1), [3] message ID.
            MyCommandBuffer = new byte[4];
            MyCommandBuffer[0] = RPConstants.RP_MESSAGE_TYPE;
            // SBEP data, two bytes, write 0 0
            MyCommandBuffer[1] = 0;
            MyCommandBuffer[2] = 1;
            // message type and command
            MyCommandBuffer[3] = RPMessageID.RP_TERMINAL_ID_REQUEST;
            return enumResult;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            if (buffer == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (bResult)
            {
                // index of RPMessageID
                int nMsgIDIdx = RPConstants.RP_MSG_ID_LOCATION;
                // Byte 3 holds the reply's message ID. A status indication there is reported as
                // RP_RADIO_REJECTED; any other ID that is not the terminal ID confirm is reported
                // as MSGID_MISMATCH.
                if (buffer[nMsgIDIdx] != RPMessageID.RP_TERMINAL_ID_CONFIRM)
                {
                    bResult = false;

                    if (buffer[nMsgIDIdx] == RPMessageID.RP_STATUS_INDICATION)
                    {
                        enumResult = TetraMsgOpResult.RP_RADIO_REJECTED;
                    }
                    else
                    {
                        enumResult = TetraMsgOpResult.MSGID_MISMATCH;
                    }
                }
                            
            }

            if (bResult)
            {
                // index of terminal ID
                int nTerminalIDIdx = 12;
                // Byte 12 packs two values: the value divided by 2 is the ID size and the value
                // mod 2 is the terminal type. For example 0x03 gives size 1 and type value 1,
                // while 0x00 or 0x01 gives size 0 and ends parsing with RP_CH_NO_SN_OR_DIE_ID.
                int nIdSize = buffer[nTerminalIDIdx] / 2;

                if (nIdSize == 0)
                {
                    bResult = false;
                    enumResult = TetraMsgOpResult.RP_CH_NO_SN_OR_DIE_ID;
                }

                if (bResult)
                {
                    // Get terminal type
                    try
                    {
                        this._terminalType =
                            (RPTerminalType)(buffer[nTerminalIDIdx] % 2);
                    }
                    catch
                    {
                        this._terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
                    }
            
                    // From here the index points at byte 13, the first byte after the packed
                    // size/type byte.
                    nTerminalIDIdx++;

                    if (this._terminalType == RPTerminalType.RP_TERMINAL_TYPE_MOBILE)
                    {
                        //Go to 16 bits to get the serial number 
                        nTerminalIDIdx += 16;

                        // After skipping 16 positions from 13 the index is 29, where the serial
                        // number is read.
                        enumResult = GetCHSNString(buffer, nTerminalIDIdx, out _chSN);
                        if (enumResult != TetraMsgOpResult.OP_SUCCESS)
                        {
                            bResult = false;
                        }

                        // After the SN, there is a padding of 8 bits
                        // The Die ID begins at index nStartIndex + 16 + 8
                        if (bResult)
                        {
                            // Skipping the 8 padding positions after the serial number puts the
                            // die ID at index 37; it is only read when the serial number step
                            // succeeded.
                            nTerminalIDIdx += 8;
                            enumResult = GetCHDieID(buffer, nTerminalIDIdx, out _chDieID);
                        }
                    }
                    else
                    {
                        // The Die ID begins at index nStartIndex + 1
                        _chDieID = string.Empty;
                        // Bytes 13 to 28 (16 bytes) are appended as two-digit uppercase hex,
                        // giving a 32-character die ID.
                        for (int i = 13; i < 29; i++)
                        {
                            _chDieID += string.Format("{0:X2}", buffer[i]);
                        }
                        enumResult = TetraMsgOpResult.OP_SUCCESS;
                    }
                }
            }
            return enumResult;
        }       

        /// <summary>
        /// Succeeds only when every bit of RP_DIE_ID_MASK is set in the byte at offset; then
        /// GetDieIDFromIndicationID decodes it, otherwise the result is MSGID_MISMATCH and dieID
        /// stays empty.
        /// </summary>
        private TetraMsgOpResult GetCHDieID(byte[] data, int offset, out string dieID)
        {
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            dieID = string.Empty;

            if (RPIDMask.RP_DIE_ID_MASK == (data[offset] & RPIDMask.RP_DIE_ID_MASK))
            {
                enumResult = GetDieIDFromIndicationID(data, offset, out dieID);
            }
            else
            {
                enumResult = TetraMsgOpResult.MSGID_MISMATCH;
            }
            return enumResult;
        }

        /// <summary>
        /// Runs IsValidID first and returns its failure as-is. An ID it reports as invalid is not
        /// an error: chSN becomes RP_INVALID_ID with OP_SUCCESS. Otherwise the ID-scheme bits of
        /// the first byte must equal RP_SERIAL_NUMBER_MASK for GetSNFromIndicationID to decode it,
        /// else the result is MSGID_MISMATCH.
        /// </summary>
        private TetraMsgOpResult GetCHSNString(byte[] data, int offset, out string chSN)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            bool isValid = true;

            //Initialize out parameters
            chSN = string.Empty;

            enumResult = IsValidID(data, offset, out isValid);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            if (bResult)
            {
                if (!isValid)
                {
                    chSN = RPConstants.RP_INVALID_ID;
                    enumResult = TetraMsgOpResult.OP_SUCCESS;
                }
                else if (RPIDMask.RP_SERIAL_NUMBER_MASK ==
                    (data[offset] & RPIDMask.RP_ID_SCHEME_MASK))
                {
                    enumResult = GetSNFromIndicationID(data, offset, out chSN);
                }
                else
                {
                    enumResult = TetraMsgOpResult.MSGID_MISMATCH;
                }
            }

            return enumResult;
        }
    }
}
