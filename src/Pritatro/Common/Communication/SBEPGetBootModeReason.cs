/*
 * Reads six bytes from start address 0xFFFFFF1F through SBEPBaseRead and keeps only the first byte
 * as BootReason. BootReason stays -1 until a successful read, which sets it to a value from 0 to
 * 255, so -1 marks that no answer was taken. The first byte is taken both after ExecuteMessage's
 * base exchange and in the ParseReplyMessage override.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetBootModeReason : SBEPBaseRead
    {
        private readonly ushort BOOT_REASON_LENGTH = 6;

        private readonly uint BOOT_REASON_START_ADDRESS = 0xFFFFFF1F;
        private int _bootReason = -1;

        public SBEPGetBootModeReason(ICommunicationPipe transPipe)
        {
            InternalStartAddress = BOOT_REASON_START_ADDRESS;
            ExpectedReadLength = BOOT_REASON_LENGTH;
           
            TransportPipe = transPipe;
        }

        /// <summary>
        /// This constructor does not set TransportPipe.
        /// </summary>
        public SBEPGetBootModeReason()
        {
            InternalStartAddress = BOOT_REASON_START_ADDRESS;
            ExpectedReadLength = BOOT_REASON_LENGTH;
           
            
        }

        public int BootReason
        {
            get { return _bootReason; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.GetBootModeReason");
            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                // Only byte 0 is used; the other five bytes of the expected reply are not kept.
                _bootReason = ReceivedData[0];
            }
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.GetBootModeReason", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether the byte is
            // taken.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                _bootReason = ReceivedData[0];
            }
            return OperationResult;
        }
    }
}
