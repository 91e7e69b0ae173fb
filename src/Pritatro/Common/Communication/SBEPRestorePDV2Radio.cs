/*
 * Sends a single-byte write carrying 0x25 to address 0xFFFFFFFF through SBEPBaseWrite.
 * ExecuteMessage stores the build result in OperationResult, installs the new buffer as
 * InternalDataToWrite and runs the base write. BaseBuildCommandMessage does the same build and
 * install before it delegates, so both paths send identical bytes.
 */
using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPRestorePDV2Radio : SBEPBaseWrite
    {        
        private readonly uint RESTORE_RADIO_ADDRESS = 0xFFFFFFFF;

        public SBEPRestorePDV2Radio(ICommunicationPipe transPipe)
        {
            InternalStartAddress = RESTORE_RADIO_ADDRESS;
            TransportPipe = transPipe;
        }

        public SBEPRestorePDV2Radio()
        {
            InternalStartAddress = RESTORE_RADIO_ADDRESS;
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.BaseHwID");
            // The build only returns OK, so OperationResult starts at OK and the base execution
            // always goes ahead.
            OperationResult = BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.BaseHwID", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_RETURN_OK;

            // A new array is created on each call, so a buffer handed out earlier is not changed
            // by a rebuild.
            MyCommandBuffer = new Byte[1];

            MyCommandBuffer[0] = 0x25;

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
