/*
 * Runs the zero-flash exchange inherited from SBEPBaseZeroFlash. Before it starts, a timestamp
 * label is set, and afterwards a performance entry goes to the SBEP performance logger. The pipe
 * constructor only attaches the transport; all protocol work is done in the base class.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates ICOMMAND_ZERO_FLASH(0x05) message
    /// </summary> 
    public class SBEPZeroFlash : SBEPBaseZeroFlash
    {
        public SBEPZeroFlash()
        {
        }
        public SBEPZeroFlash(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.ZeroFlash");

            base.ExecuteMessage();

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.ZeroFlash");
        }

    }
}
