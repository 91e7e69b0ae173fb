/*
 * Reads ExpectedReadLength bytes from a caller-chosen address through SBEPBaseRead, and
 * ExecuteMessage adds only timestamp and performance logging around the base read. The
 * constructors that take only a pipe, or nothing, start at address 0 with length 0. StartAddress
 * can be changed afterwards, but no length setter exists here, so the length has to come from a
 * constructor.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPReadData : SBEPBaseRead
    {
        
        public SBEPReadData(UInt32 startAddress, UInt16 expectedLength)
        {
            InternalStartAddress = startAddress;
            ExpectedReadLength = expectedLength;
        }
        

        public SBEPReadData()
        {
            InternalStartAddress = 0;
            ExpectedReadLength = 0;
        }

        public SBEPReadData(ICommunicationPipe transPipe, UInt32 startAddress, UInt16 expectedLength)
        {
            InternalStartAddress = startAddress;
            ExpectedReadLength = expectedLength;
            TransportPipe = transPipe;
        }

        public SBEPReadData(ICommunicationPipe transPipe)
        {
            InternalStartAddress = 0;
            ExpectedReadLength = 0;
            TransportPipe = transPipe;
        }

        public UInt32 StartAddress
        {
            get { return InternalStartAddress; }
            set { InternalStartAddress = value; }
        }

        /// <summary>
        /// The new modifier hides the base member so the received bytes can be read publicly; it
        /// returns the base value unchanged.
        /// </summary>
        public new Byte[] ReceivedData
        {
            get { return base.ReceivedData; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ReadData");
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ReadData", "");
        }
    }
}
