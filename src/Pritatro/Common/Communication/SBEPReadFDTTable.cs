/*
 * Reads up to 1000 bytes from the fixed address 0xFFFFFF1C through SBEPBaseRead and exposes them
 * as FDTTable. ExecuteMessage and the ParseReplyMessage override both recheck InternalStartAddress
 * after the base work. Whenever the address no longer equals the FDT address, they turn an OK
 * result into SBEP_INVALID_RESPONSE.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPReadFDTTable : SBEPBaseRead
    {
        private readonly uint FDT_START_ADDRESS = 0xFFFFFF1C;
        
        /// <summary>
        /// Both constructors assign this limit to ExpectedReadLength, so every FDT read requests
        /// this many bytes.
        /// </summary>
        private readonly UInt16 MAX_FDT_TABLE_SIZE = 1000;

        public SBEPReadFDTTable()
        {
            InternalStartAddress = FDT_START_ADDRESS;
            ExpectedReadLength = MAX_FDT_TABLE_SIZE;
        }

        public SBEPReadFDTTable(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            InternalStartAddress = FDT_START_ADDRESS;
            ExpectedReadLength = MAX_FDT_TABLE_SIZE;
        }

        public Byte[] FDTTable
        {
           get { return ReceivedData; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ReadFDTTable");
            base.ExecuteMessage();

            // Only a success is downgraded here; any failure code left by the base read is kept as
            // it is.
            if ((OperationResult == TetraMsgOpResult.SBEP_RETURN_OK)&&(InternalStartAddress != FDT_START_ADDRESS))
            {
                OperationResult = TetraMsgOpResult.SBEP_INVALID_RESPONSE;
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ReadFDTTable", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, UInt16 uOpCode)
        {
            base.ParseReplyMessage(buffer, uOpCode);

            if ((OperationResult == TetraMsgOpResult.SBEP_RETURN_OK)&&(InternalStartAddress != FDT_START_ADDRESS))
            {
                OperationResult = TetraMsgOpResult.SBEP_INVALID_RESPONSE;
            }

            return OperationResult;

        }
        
    }
}
