/*
 * Sends a single-byte write carrying 0x27 to address 0xFFFFFFFF through SBEPBaseWrite.
 * BuildWriteMessageBuffer creates the buffer and also records OK in OperationResult.
 * ExecuteMessage hands the buffer to the base write only when the build succeeded, while
 * BaseBuildCommandMessage installs the rebuilt buffer and delegates without checking.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPSetCorruptFlag : SBEPBaseWrite
    {
        /// <summary>
        /// This is the command buffer length; a uint is accepted as an array size.
        /// </summary>
        private readonly uint MESSAGE_LENGTH = 1;
        private readonly uint SET_CORRUPT_FLAG_ADDRESS = 0xFFFFFFFF;


        public SBEPSetCorruptFlag()
        {
            InternalStartAddress = SET_CORRUPT_FLAG_ADDRESS;
        }

        public SBEPSetCorruptFlag(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            InternalStartAddress = SET_CORRUPT_FLAG_ADDRESS;
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.CleanCorruptFlag");
            bool operationOkay = true;
           // This starting value is replaced by the build result on the next statement.
           TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_BAD_UINT16_VALUE;
           
           retVal = BuildWriteMessageBuffer();
            if (retVal != TetraMsgOpResult.SBEP_RETURN_OK)
            {
                operationOkay = false;
            }

            if (operationOkay == true)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.CleanCorruptFlag", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_RETURN_OK;
            MyCommandBuffer = new Byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x27;
            
            // Because OperationResult is set here, each rebuild resets any earlier result,
            // including one left by a previous execution.
            OperationResult = retVal;
            return retVal;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
           
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
    
            return base.BaseBuildCommandMessage();
        }

    }
}
