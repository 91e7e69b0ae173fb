/*
 * Runs the configuration exchange implemented by SBEPBaseConfig and exposes its buffer size and
 * reserved parameter as read-only properties. The base call is wrapped with a timestamp label and
 * a performance log entry.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPConfiguration : SBEPBaseConfig
    {
        public SBEPConfiguration()
            : base()
        {

        }

        public SBEPConfiguration(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Passes through the base's InternalBufferSize without changing it; ReservedParam does the
        /// same for InternalReservedParam.
        /// </summary>
        public ushort BufferSize
        {
            get { return InternalBufferSize; }
        }

        public byte ReservedParam
        {
            get { return InternalReservedParam; }
        }

        /// <summary>
        /// The label is set before the base exchange and the performance entry is written after it,
        /// so the two bracket the exchange.
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.Configuration");
            base.ExecuteMessage();
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.Configuration", "");
        }
    }
}
