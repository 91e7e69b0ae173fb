using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates Set Verify Flag message. Set Verify Flag: OPCODE_INITIAL_WRITE(0x06), Verify Flag(1)
    /// </summary>
    public class SBEPSetVerifyFlag : SBEPBaseWrite
    {
        bool bNeedVerify;
        readonly ushort MESSAGE_LENGTH = 2;
        /// <summary>
        /// Same address as SBEPSetEraseRange. The meaning is carried by the opcode byte in the
        /// payload.
        /// </summary>
        readonly uint FLAG_START_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Constructs Verify-Flag message
        /// </summary> 
        /// <param name="bVerify"></param>
        public SBEPSetVerifyFlag(bool bVerify)
        {
            bNeedVerify = bVerify;
            InternalStartAddress = FLAG_START_ADDRESS;
        }
        public SBEPSetVerifyFlag(ICommunicationPipe transPipe, bool bVerify)
        {
            bNeedVerify = bVerify;
            InternalStartAddress = FLAG_START_ADDRESS;
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Constructs Verify-Flag message. Initial setting as FALSE
        /// </summary>
        public SBEPSetVerifyFlag()
        {
            InternalStartAddress = FLAG_START_ADDRESS;
            bNeedVerify = false;
        }
        public SBEPSetVerifyFlag(ICommunicationPipe transPipe)
        {
            bNeedVerify = false;
            InternalStartAddress = FLAG_START_ADDRESS;
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Get/Set whether the subsequent data written will be verified.
        /// </summary>
        public bool NeedVerify
        {
            get { return bNeedVerify; }
            set { bNeedVerify = value; }
        }
                
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SetVerifyFlag");
            // BuildWriteMessageBuffer only ever returns success, so its result is not checked.
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            base.ExecuteMessage();                        
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SetVerifyFlag");
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_SUCCESS;
            // Example: NeedVerify true gives the payload 06 01; false gives 06 00.
            MyCommandBuffer = new byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x06;
            MyCommandBuffer[1] = (byte)(bNeedVerify ? 0x01 : 0x00);

            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // The buffer is rebuilt on each call so a change to NeedVerify after construction is
            // picked up.
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }
    }
}
