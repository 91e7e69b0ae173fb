/*
 * Reads sixteen bytes from start address 0xF0FFFF07 through SBEPBaseRead and exposes them
 * unchanged as UID. ExecuteMessage and the ParseReplyMessage override both store the reply first
 * and then mark any length other than 16 as CORRUPT_DATA, so UID can hold a wrong-length array
 * after a failed check. UID stays null until a successful read.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetUID : SBEPBaseRead
    {
        private byte[] _myUID;

        private readonly ushort UID_LENGTH = 16;

        private readonly uint UID_START_ADDRESS = 0xF0FFFF07;


        public SBEPGetUID()
        {
            InternalStartAddress = UID_START_ADDRESS;
            ExpectedReadLength = UID_LENGTH;

        }

        public SBEPGetUID(ICommunicationPipe transPipe)
        {
            InternalStartAddress = UID_START_ADDRESS;
            ExpectedReadLength = UID_LENGTH;


            TransportPipe = transPipe;
        }

        public byte[] UID
        {
            get { return _myUID; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.GetUID");
            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                _myUID = ReceivedData;
                if (_myUID.Length != UID_LENGTH)
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.GetUID", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether the reply is
            // taken.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                _myUID = ReceivedData;
                if (_myUID.Length != UID_LENGTH)
                {
                    OperationResult = TetraMsgOpResult.CORRUPT_DATA;
                }

            }

            return OperationResult;
        }
    }
}
