/*
 * Reads eight bytes from start address 0xFFFFFF1A through SBEPBaseRead and turns the first four
 * into a big-endian 32-bit SessionID, ignoring the last four. SBEPCommon.ReverseBytesAndCopy
 * reverses those bytes into a scratch array built from the current value, and BitConverter then
 * reads it in host order. ExecuteMessage and the ParseReplyMessage override run the same decoding.
 * A reply of any other length sets CORRUPT_DATA and leaves the earlier value, which starts at 0.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetSessionID : SBEPBaseRead
    {
        private uint _mySessionID;

        private readonly uint SESSION_ID_ADDRESS = 0xFFFFFF1A;

        private readonly ushort SESSION_ID_LENGTH = 8;

        public SBEPGetSessionID()
        {
            InternalStartAddress = SESSION_ID_ADDRESS;
            ExpectedReadLength = SESSION_ID_LENGTH;
            _mySessionID = 0;
        }

        public SBEPGetSessionID(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            InternalStartAddress = SESSION_ID_ADDRESS;
            ExpectedReadLength = SESSION_ID_LENGTH;
            _mySessionID = 0;
        }

        public uint SessionID
        {
            get { return _mySessionID; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.GetSessionID");
            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                byte[] sessionIDArray = ReceivedData;

                // The length must be exactly 8 even though only the first four bytes are decoded.
                if (sessionIDArray.Length == SESSION_ID_LENGTH)
                {
                    // For example, reply 00 00 01 02 … becomes scratch 02 01 00 00, which ToUInt32
                    // reads as 0x00000102 (258) on a little-endian host.
                    byte[] bytes = BitConverter.GetBytes(_mySessionID);
                    // The copy result replaces OperationResult, so a failed copy is reported to
                    // the caller instead of SUCCESS.
                    OperationResult = SBEPCommon.ReverseBytesAndCopy(bytes, 0, sessionIDArray, 0, 4);
                    if (OperationResult == TetraMsgOpResult.SUCCESS)
                    {
                        _mySessionID = BitConverter.ToUInt32(bytes, 0);
                    }

                }
                else
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.GetSessionID", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether decoding
            // runs.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                byte[] sessionIDArray = ReceivedData;

                if (sessionIDArray.Length == SESSION_ID_LENGTH)
                {
                    byte[] bytes = BitConverter.GetBytes(_mySessionID);
                    OperationResult = SBEPCommon.ReverseBytesAndCopy(bytes, 0, sessionIDArray, 0, 4);
                    if (OperationResult == TetraMsgOpResult.SUCCESS)
                    {
                        _mySessionID = BitConverter.ToUInt32(bytes, 0);
                    }

                }
                else
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            return OperationResult;
        }
    }
}
