/*
 * Sends a two-byte write to address 0xFFFFFFFF whose second byte is a mode that the caller
 * chooses, 1 by default. ExecuteMessage builds the buffer, stores it as InternalDataToWrite,
 * clears hasReply and then runs the base write. BaseBuildCommandMessage rebuilds the buffer before
 * it delegates to the base class.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPResetRadio : SBEPBaseWrite
    {
        /// <summary>
        /// This mode byte is copied into byte 1 of every buffer that is built; DeviceMode can
        /// change it between executions.
        /// </summary>
        private byte _mode;
        private readonly uint EXTENDED_WRITE_ADDRESS = 0xFFFFFFFF;

        public SBEPResetRadio(byte mode)
        {
            _mode = mode;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }

        public SBEPResetRadio(ICommunicationPipe transPipe, byte mode)
        {
            _mode = mode;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }

        public SBEPResetRadio()
        {
            _mode = 1;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }

        public SBEPResetRadio(ICommunicationPipe transPipe)
        {
            _mode = 1;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }

        public Byte DeviceMode
        {
            get { return _mode; }
            set { _mode = value; }
        }


        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ResetRadio");
            OperationResult = BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            // hasReply is what SendAndReceiveMessage(IMessage) passes to SendRequest as
            // bHaveReply, so clearing it means no ReceiveMessage follows the send.
            hasReply = false;
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ResetRadio", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_RETURN_OK;
            
            // Example: with the default mode the buffer is 0x21 0x01.
            MyCommandBuffer = new Byte[2];
            
            MyCommandBuffer[0] = 0x21;
            
            MyCommandBuffer[1] = _mode;

           
            return retVal;
        }


        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            BuildWriteMessageBuffer();
            return base.BaseBuildCommandMessage();
        }
    }
}
