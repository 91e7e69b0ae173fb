/*
 * Builds and sends a one-byte write carrying 0x12 to the fixed address 0xFFFFFFFF through
 * SBEPBaseWrite. ExecuteMessage and BaseBuildCommandMessage both rebuild the buffer, copy it into
 * InternalDataToWrite and then defer to the base class, so either entry point sends the same
 * single byte.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPProgrammMagicKey : SBEPBaseWrite
    {
        private readonly uint MAGIC_KEY_ADDRESS = 0xFFFFFFFF;
        private readonly UInt16 MESSAGE_LENGTH = 1;
        
        public SBEPProgrammMagicKey()
        {
            InternalStartAddress = MAGIC_KEY_ADDRESS;
        }


        public SBEPProgrammMagicKey(ICommunicationPipe transPipe)
        {
            InternalStartAddress = MAGIC_KEY_ADDRESS;
            TransportPipe = transPipe;
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ProgrammMagicKey");
            // The buffer is rebuilt on every call, so a fresh array is in place before the base
            // ExecuteMessage runs; the returned code is not checked because this build only ever
            // returns SBEP_RETURN_OK.
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ProgrammMagicKey", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            MyCommandBuffer = new byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x12;

            return TetraMsgOpResult.SBEP_RETURN_OK;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }

    }
}
