/*
 * Sends a one-byte write command through the SBEPBaseWrite machinery at start address 0xFFFFFFFF,
 * the same address used by SBEPCompressReadData, SBEPDecompressData and SBEPInitFsLibrary.
 * ExecuteMessage builds the buffer, hands it to the base as InternalDataToWrite, and runs the base
 * write only when building succeeded. BaseBuildCommandMessage repeats the same build-then-assign
 * steps, so the base can frame the message without going through ExecuteMessage.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPCleanCorruptFlag : SBEPBaseWrite
    {
        private readonly uint MESSAGE_LENGTH = 1;
        private readonly uint CLEAN_CORRUPT_FLAG_ADDRESS = 0xFFFFFFFF;

        public SBEPCleanCorruptFlag()
        {
            // The parameterless form does not set TransportPipe; only the start address is fixed
            // here.
            InternalStartAddress = CLEAN_CORRUPT_FLAG_ADDRESS;
        }

        public SBEPCleanCorruptFlag(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            InternalStartAddress = CLEAN_CORRUPT_FLAG_ADDRESS;
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.CleanCorruptFlag");
            bool cmdResult = true;
            TetraMsgOpResult buildResult =
                TetraMsgOpResult.UNEXPECTED_EXCEPTION_ERROR;

            buildResult = BuildWriteMessageBuffer();
            if (buildResult != TetraMsgOpResult.SUCCESS)
            {
                cmdResult = false;
            }

            if (cmdResult)
            {
                // The freshly built buffer is pointed to by InternalDataToWrite before the base
                // write runs, so the base sends this command's byte.
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }

            // The performance entry is written after the if block, so it is logged whether or not
            // the write was sent.
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.CleanCorruptFlag", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult retResult = TetraMsgOpResult.SUCCESS;

            // The buffer is exactly one byte, the fixed command code. Building cannot fail, so
            // OperationResult is set to SUCCESS here as well as returned.
            MyCommandBuffer = new byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x26;

            OperationResult = retResult;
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
