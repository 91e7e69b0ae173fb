/*
 * Concrete checksum request. The constructors store the start address and length, optionally with
 * a transport pipe. ExecuteMessage wraps the inherited exchange with a timestamp label before it
 * and a performance log entry after it.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
	public class SBEPCheckSum : SBEPBaseCheckSum
	{
		public SBEPCheckSum(uint startAddress, ushort length)
		{
			this.StartAddress = startAddress;
			this.CalculateLength = length;
		}

		public SBEPCheckSum(ICommunicationPipe transPipe, uint startAddress, ushort length)
		{
			this.StartAddress = startAddress;
			this.CalculateLength = length;
			this.TransportPipe = transPipe;
		}

		public uint StartAddress
		{
			get { return this.InternalStartAddress; }
			set { this.InternalStartAddress = value; }
		}

		public ushort CheckSum
		{
			get { return this.InternalCheckSum; }
		}

		/// <summary>
		/// Stored as a uint, though the constructors take a ushort. In normal mode only two bytes
		/// of it are sent in the length field.
		/// </summary>
		public uint CalculateLength
		{
			get { return this.InternalCalculateLength; }
			set { this.InternalCalculateLength = value; }
		}

        public override void ExecuteMessage()
        {
            // set timestamp label
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.CheckSum");
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.CheckSum", "");
        }
    }
}
