/*
 * Reads eight bytes from start address 0xFFFFFF1B through SBEPBaseRead and exposes them unchanged
 * as TEI. ExecuteMessage and the ParseReplyMessage override both store the reply first and then
 * mark any length other than 8 as CORRUPT_DATA, so TEI can hold a wrong-length array after a
 * failed check. TEI stays null until a successful read.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetTEI : SBEPBaseRead
    {
        private byte[] _myRadioTEI;

        private readonly ushort TEI_LENGTH = 8;
        private readonly uint TEI_START_ADDRESS = 0xFFFFFF1B;
        public SBEPGetTEI()
        {
            InternalStartAddress = TEI_START_ADDRESS;
            ExpectedReadLength = TEI_LENGTH;
            
        }

        public SBEPGetTEI(ICommunicationPipe transPipe)
        {
            InternalStartAddress = TEI_START_ADDRESS;
            ExpectedReadLength = TEI_LENGTH;
            
            TransportPipe = transPipe;
        }

        public byte[] TEI
        {
            get { return _myRadioTEI; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.GetTEI");
            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                _myRadioTEI = ReceivedData;
                if (_myRadioTEI.Length != TEI_LENGTH)
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.GetTEI", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether the reply is
            // taken.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                _myRadioTEI = ReceivedData;
                if (_myRadioTEI.Length != TEI_LENGTH)
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            return OperationResult;
        }
    }
}
