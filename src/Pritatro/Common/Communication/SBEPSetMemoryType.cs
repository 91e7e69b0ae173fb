using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class is for implimentation of "Set Memory Type DEP Message": 0x07, Memory Type
    /// </summary>
    public class SBEPSetMemoryType : SBEPBaseWrite
    {
        /// <summary>
        /// Flash is the memory type sent unless a constructor or MemoryType says otherwise.
        /// </summary>
        MEMORY_TYPE _memoryType = MEMORY_TYPE.MT_FLASH;
        /// <summary>
        /// Every constructor sets this as the start address; the other command messages in this
        /// namespace use the same 0xFFFFFFFF value.
        /// </summary>
        readonly uint MEMORY_TYPE_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Construct the DEP Message base on the memory type
        /// </summary>
        /// <param name="memType"></param>
        public SBEPSetMemoryType(MEMORY_TYPE memType)
        {
            _memoryType = memType;
            InternalStartAddress = MEMORY_TYPE_ADDRESS;
        }
        public SBEPSetMemoryType(ICommunicationPipe transPipe, MEMORY_TYPE memType)
        {
            _memoryType = memType;
            InternalStartAddress = MEMORY_TYPE_ADDRESS;
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Construct the message. Default to MT_FLASH
        /// </summary>
        public SBEPSetMemoryType()
        {
            _memoryType = MEMORY_TYPE.MT_FLASH;
            InternalStartAddress = MEMORY_TYPE_ADDRESS;
        }
        public SBEPSetMemoryType(ICommunicationPipe transPipe)
        {
            _memoryType = MEMORY_TYPE.MT_FLASH;
            InternalStartAddress = MEMORY_TYPE_ADDRESS;
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Get/Set Memory Type of the message
        /// </summary>
        public MEMORY_TYPE MemoryType
        {
            get { return _memoryType; }
            set { _memoryType = value; }
        }
       
        /// <summary>
        /// implimentation for ISBEPMessage.ExecuteMessage()
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SetMemoryType");

            // On a build failure the base call is skipped and OperationResult keeps the error; the
            // performance log still runs.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                // The built command becomes the write payload and must be assigned before the base
                // call.
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();                
            }
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SetMemoryType");
        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_SUCCESS;
            //   Execute the write message
            MyCommandBuffer = new byte[2];
            MyCommandBuffer[0] = 0x07;
            // Only the low byte of the enum value goes into the message, so MEMORY_TYPE values
            // must fit in one byte.
            MyCommandBuffer[1] = (byte)_memoryType;

            return result;               
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {            
            // This build cannot fail, so its result is not checked here.
            BuildWriteMessageBuffer();           
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }
    }
}
