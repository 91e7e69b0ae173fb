/*
 * Reads four bytes from start address 0xFFFFFF02 through SBEPBaseRead and splits them into two
 * big-endian 16-bit values: FlashVID from bytes 0–1 and FlashPID from bytes 2–3. The decoding is
 * done twice, in ExecuteMessage after the base exchange and in the ParseReplyMessage override.
 * Either path marks a reply of any other length as CORRUPT_DATA and leaves the previous values,
 * which start at 0.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPFlashType : SBEPBaseRead
    {
        private ushort _myFlashVID;
        private ushort _myFlashPID;

        private readonly uint FLASH_TYPE_START_ADDRESS = 0xFFFFFF02;




        public SBEPFlashType()
        {
            _myFlashVID = 0;
            _myFlashPID = 0;
            InternalStartAddress = FLASH_TYPE_START_ADDRESS;
            ExpectedReadLength = 4;
        }

        public SBEPFlashType(ICommunicationPipe transPipe)
        {
            _myFlashVID = 0;
            _myFlashPID = 0;
            InternalStartAddress = FLASH_TYPE_START_ADDRESS;
            ExpectedReadLength = 4;
            TransportPipe = transPipe;
        }

        public ushort FlashVID
        {
            get { return _myFlashVID; }
        }

        public ushort FlashPID
        {
            get { return _myFlashPID; }
        }

        public uint StartAddress
        {
            get { return InternalStartAddress; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.FlashType");
            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {                
                if (ReceivedData.Length == 4)
                {
                     // The values are big-endian: bytes 12 34 56 78 give FlashVID 0x1234 and
                     // FlashPID 0x5678.
                     _myFlashVID = (ushort)((ReceivedData[0] << 8) | (ReceivedData[1]));
                     _myFlashPID = (ushort)((ReceivedData[2] << 8) | (ReceivedData[3]));

                }
                else
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.FlashType", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether decoding
            // runs.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {                
                // The reply is also kept in the inherited _myReplyMessageBuffer and decoded from
                // there.
                _myReplyMessageBuffer = ReceivedData;
                if (ReceivedData.Length == 4)
                {
                     _myFlashVID = (ushort)((_myReplyMessageBuffer[0] << 8) | (_myReplyMessageBuffer[1]));
                     _myFlashPID = (ushort)((_myReplyMessageBuffer[2] << 8) | (_myReplyMessageBuffer[3]));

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
