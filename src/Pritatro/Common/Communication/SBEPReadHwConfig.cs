/*
 * Reads a caller-sized block from the fixed address 0xFFFFFF1E through SBEPBaseRead and exposes
 * the length as Size and the bytes as Data. ExecuteMessage wraps the base read with a timestamp
 * label and a performance log entry and adds no checks of its own.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPReadHwConfig : SBEPBaseRead
    {
        private readonly uint READ_HW_CONFIG_ADDRESS = 0xFFFFFF1E;
        
        public SBEPReadHwConfig(UInt16 size)
        {
            InternalStartAddress = READ_HW_CONFIG_ADDRESS;
            ExpectedReadLength = size;
        }

        public SBEPReadHwConfig(ICommunicationPipe transPipe, UInt16 size)
        {
            InternalStartAddress = READ_HW_CONFIG_ADDRESS;
            ExpectedReadLength = size;
            TransportPipe = transPipe;
        }

        /// <summary>
        /// ExpectedReadLength is not set here, so Size has to be assigned before ExecuteMessage;
        /// this class has no parameterless constructor, so a size or a pipe is always supplied.
        /// </summary>
        public SBEPReadHwConfig(ICommunicationPipe transPipe)
        {
            InternalStartAddress = READ_HW_CONFIG_ADDRESS;
            TransportPipe = transPipe;
        }

        public UInt16 Size
        {
            get { return ExpectedReadLength; }
            set { ExpectedReadLength = value; }
        }

        public Byte[] Data
        {
            get { return ReceivedData; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SBEPReadHwConfig");
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SBEPReadHwConfig", "");
        }
    }
}
