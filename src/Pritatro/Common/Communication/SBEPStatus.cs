using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Status message: ICOMMAND_STATUS_REQUEST(0x01)
    /// </summary> 
    public class SBEPStatus : SBEPBaseStatus
    {
        /// <summary>
        /// False by default, so only the three-argument constructor enables the short read timeout.
        /// </summary>
        bool _bQuickCheck;
        public SBEPStatus() : base()
        {
        }
        public SBEPStatus(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }
        public SBEPStatus(ICommunicationPipe transPipe, bool bQuickCheck)
        {
            TransportPipe = transPipe;
            _bQuickCheck = bQuickCheck;
        }
		
        public byte Status
        {
            get { return InternalStatus;  }
        }

        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            int tempTimeOut = 0;

            LoggerUtil.SetTimeStampLabel("SBEPProtocol.Status");

            //this is a quick check for status. So use SHORT_WAIT_TIME_OUT and resume to the previous value after parse.
            if (_bQuickCheck)
            {
                // A quick check requires TransportPipe to be a TetraCommPipe; the saved timeout is
                // put back after the base call.
                tempTimeOut = (TransportPipe as TetraCommPipe).ReadTimeout;
                (TransportPipe as TetraCommPipe).ReadTimeout = TetraCommConstants.SHORT_WAIT_TIME_OUT;
            }

            base.ExecuteMessage();

            if (_bQuickCheck)
            {
                (TransportPipe as TetraCommPipe).ReadTimeout = tempTimeOut;
            }
            
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.Status");
        }
        /// <summary>
        /// Accessor for derived class for useful information
        /// </summary>
        protected uint StartAddress
        {
            get { return InternalStartAddress; }
        }        
    }

}
