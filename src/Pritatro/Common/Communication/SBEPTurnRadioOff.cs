using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Turn Radio off message: COMMAND_TURN_RADIO_OFF(0x03) 
    /// </summary>
    public class SBEPTurnRadioOff : SBEPBaseWrite
    {
        /// <summary>
        /// Same 0xFFFFFFFF start address as the other command messages here; no caller can change
        /// it.
        /// </summary>
        readonly uint EXTENDED_WRITE_ADDRESS = 0xFFFFFFFF;

        /// <summary>
        /// Start address is auto-filled
        /// </summary>
        public SBEPTurnRadioOff()
        {
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }
        public SBEPTurnRadioOff(ICommunicationPipe transPipe)
        {
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }
       
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.TurnRadioOff");

            // The one-byte command 0x03 always builds successfully, so ExecuteMessage sends it
            // without checking a result.
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            base.ExecuteMessage();
            
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.TurnRadioOff");
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_SUCCESS;
            // No arguments follow the opcode; the whole message is a single byte.
            MyCommandBuffer = new byte[1];
            MyCommandBuffer[0] = 0x03;
            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }
    }
}
