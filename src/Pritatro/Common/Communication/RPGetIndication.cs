/*
 * Queries a device for its indication by sending a request with no command body through Executor,
 * under a short read timeout, then checking and decoding the reply. A successful reply must be at
 * least 13 bytes long. It must carry a zero status at byte 3 and an ID from byte 4 that IsValidID
 * accepts. The top bits of that first ID byte choose which decoder builds IndicationID, and byte
 * 12 becomes TerminalStatus. The outcome of the first failing step, or success, ends up in
 * OperationResult.
 */
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Get Indication Message: 0x0007
    /// </summary>
    public class RPGetIndication : RPBaseMessage
    {
        /// <summary>
        /// Decoded ID string; it stays null until a reply passes the status and ID checks and
        /// reaches a decoder.
        /// </summary>
        string _myDevID = null;
        RPTerminalStatus _myStatus = RPTerminalStatus.MODE_UNKNOWN;
        /// <summary>
        /// Copy of the whole reply, taken before parsing, so RawData holds the received bytes even
        /// when parsing later fails.
        /// </summary>
        byte[] _rawData = null;

        public RPGetIndication() : base()
        {
            // No command payload: SendRequest is called with HasCommand false and a null body.
            HasCommand = false;
        }
        public RPGetIndication(ICommunicationPipe transPipe) : base()
        {
            TransportPipe = transPipe;
            HasCommand = false;
        }

        public RPTerminalStatus TerminalStatus
        {
            get { return _myStatus; }
        }

        public string IndicationID
        {
            get { return _myDevID; }
        }
        public byte[] RawData
        {
            get { return _rawData; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("RPProtocol.GetIndication");

            bool bSuccess = true;
            //   Handle error
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_ERRC_OTHER;

            // The executor's read timeout is saved and cut to 150 for this one request, then
            // restored in the finally block even if SendRequest throws; the analyzer suppression
            // flag is cleared there too.
            int tempTimeOut = Executor.ReadTimeout;

            Executor.ReadTimeout = 150;

            Executor.TransportPipe.SupressTriggerUSBAnalyzer = true;
            try
            {
                result = Executor.SendRequest(HasCommand, null, true, out _myReplyMessageBuffer);
            }
            finally
            {
                Executor.ReadTimeout = tempTimeOut;
                Executor.TransportPipe.SupressTriggerUSBAnalyzer = false;
            }

            if (result != TetraMsgOpResult.TETRA_MSG_RP_SUCCESS)
            {
                bSuccess = false;
            }            

            if (bSuccess)
            {
                // The parser reads fixed offsets up to index 12 (status at 3, ID from 4, terminal
                // status at 12), so a reply shorter than 13 bytes is rejected before any indexing.
                if (_myReplyMessageBuffer.Length < 13) 
                { 
                    bSuccess = false; 
                    result = TetraMsgOpResult.TETRA_MSG_INCORRECT_REPLY; 
                }
            }

            if (bSuccess)
            {
                _rawData = new byte[_myReplyMessageBuffer.Length];
                Array.Copy(_myReplyMessageBuffer, _rawData, _myReplyMessageBuffer.Length);
                //   Parse the reply message.
                result = ParseReplyMessage(_myReplyMessageBuffer);
            }
            
            // OperationResult carries the transport failure, the short-reply error or the parse
            // result, whichever step ran last.
            OperationResult = result;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("RPProtocol.GetIndication");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            return TetraMsgOpResult.TETRA_MSG_RP_SUCCESS;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            bool bSuccess = true;
            //   Handle error
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_ERRC_OTHER;

            bool isValidID = true;

            //   Check for NULL buffer
            if (buffer == null)
            {
                result = TetraMsgOpResult.TETRA_MSG_INVALID_PARAMETER;
                bSuccess = false;
            }
            if (bSuccess)
            {
                //   Check for status
                int pos = 3;
                // Byte 3 is the reply status; any nonzero value fails the whole reply.
                if (buffer[pos] != 0)
                {
                    //  Command failed, return.
                    result = TetraMsgOpResult.TETRA_MSG_INCORRECT_REPLY;
                    bSuccess = false;
                }
            }
            if (bSuccess)
            {
                //   Check the validility of the ID
                result = IsValidID(buffer, 4, out isValidID);
                if (result != TetraMsgOpResult.TETRA_MSG_RP_SUCCESS)
                {
                    bSuccess = false;
                }
                else if (!isValidID)
                {
                    bSuccess = false;
                    result = TetraMsgOpResult.TETRA_MSG_INVALID_TEI;
                }
            }

            if (bSuccess)
            {
                //Decode based on the scheme
                int pos = 4;
                // The first ID byte picks the decoder. With the default masks, 0x25 & 0xE0 = 0x20
                // selects the MR5.6 form and 0xA0 falls through to the die ID branch because 0xA0
                // & 0x80 = 0x80. A byte of 0x60 matches none of the branches and ends as
                // TETRA_MSG_INVALID_DIE_ID.
                if (RPIDMask.RP_TEI_5_5_MASK == (buffer[pos] & RPIDMask.RP_ID_SCHEME_MASK))
                {
                    result = GetMR55IndicationID(buffer, 4, out _myDevID);
                }
                else if (RPIDMask.RP_TEI_5_6_MASK == (buffer[pos] & RPIDMask.RP_ID_SCHEME_MASK))
                {
                    result = GetMR56IndicationID(buffer, 4, out _myDevID);
                }
                else if (RPIDMask.RP_SERIAL_NUMBER_MASK == (buffer[pos] & RPIDMask.RP_ID_SCHEME_MASK))
                {
                    result = GetSNFromIndicationID(buffer, 4, out _myDevID);
                }
                else if (RPIDMask.RP_DIE_ID_MASK == (buffer[pos] & RPIDMask.RP_DIE_ID_MASK))
                {
                    result = GetDieIDFromIndicationID(buffer, 4, out _myDevID);
                }
                else
                {
                    bSuccess = false;
                    result = TetraMsgOpResult.TETRA_MSG_INVALID_DIE_ID;
                }
            }

            if (bSuccess)
            {
                //   Get terminal status
                try
                {
                    // Byte 12 of the reply is read as the terminal status.
                    _myStatus = (RPTerminalStatus)buffer[12];
                }
                catch
                {
                    _myStatus = RPTerminalStatus.MODE_UNKNOWN;
                }
                result = TetraMsgOpResult.TETRA_MSG_RP_SUCCESS;
            }
            return result;
        }
    }    
}
