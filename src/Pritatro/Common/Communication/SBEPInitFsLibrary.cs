/*
 * Sends a one-byte write command through SBEPBaseWrite at start address 0xFFFFFFFF. ExecuteMessage
 * builds the buffer, stores the build result in OperationResult, and runs the base write without
 * checking that result, since building here always returns SUCCESS. BaseBuildCommandMessage
 * repeats the build and the assignment so the base can frame the message on its own.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPInitFsLibrary : SBEPBaseWrite
    {
        private readonly uint FS_START_ADDRESS = 0xFFFFFFFF;
        private readonly ushort MESSAGE_LENGTH = 1;

        public SBEPInitFsLibrary()
        {
            InternalStartAddress = FS_START_ADDRESS;
        }

        public SBEPInitFsLibrary(ICommunicationPipe transPipe)
        {
            InternalStartAddress = FS_START_ADDRESS;
            TransportPipe = transPipe;
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.InitFsLibrary");

            OperationResult = BuildWriteMessageBuffer();
            // InternalDataToWrite is pointed at the new buffer before the base write, which sends
            // it.
            InternalDataToWrite = MyCommandBuffer;
            base.ExecuteMessage();

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.InitFsLibrary", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult retResult = TetraMsgOpResult.SUCCESS;

            // MESSAGE_LENGTH is 1, so the buffer holds just the fixed command byte.
            MyCommandBuffer = new byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x11;

            return retResult;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }
    }
}
