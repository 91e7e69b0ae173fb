/*
 * Reads a block from the fixed address 0xFFFFFF1D through SBEPBaseRead and exposes the requested
 * length, the address and the returned bytes as properties. ExecuteMessage only adds a timestamp
 * label and a performance log entry around the base read. The caller sets Size, or passes it to a
 * constructor, before executing and reads Data afterwards.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPReadCPData : SBEPBaseRead
    {
        private readonly uint READ_CP_DATA_ADDRESS = 0xFFFFFF1D;

        public SBEPReadCPData(ushort size)
        {
            InternalStartAddress = READ_CP_DATA_ADDRESS;
            ExpectedReadLength = size;
        }


        /// <summary>
        /// This constructor does not set ExpectedReadLength, so a caller using it sets Size before
        /// ExecuteMessage.
        /// </summary>
        public SBEPReadCPData()
        {
            InternalStartAddress = READ_CP_DATA_ADDRESS;
        }

        public SBEPReadCPData(ICommunicationPipe transPipe, ushort size)
        {
            InternalStartAddress = READ_CP_DATA_ADDRESS;
            ExpectedReadLength = size;
            TransportPipe = transPipe;
        }

        public SBEPReadCPData(ICommunicationPipe transPipe)
        {
            InternalStartAddress = READ_CP_DATA_ADDRESS;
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

        /// <summary>
        /// The setter lets a caller replace the fixed address that every constructor assigns before
        /// a read is executed.
        /// </summary>
        public UInt32 StartAddress
        {
            get { return InternalStartAddress; }
            set { InternalStartAddress = value; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ReadData");
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ReadData", "");
        }
    }
}
