using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Base of the SBEP messages: the command and reply buffers, and the executor that carries them over the pipe.
    /// </summary>
    public abstract class SBEPBaseMessage : TetraBaseMessage
    {
        /// <summary>
        /// One executor lives for the life of the message. Setting TransportPipe repoints it, so
        /// the pipe has to be set before ExecuteMessage runs.
        /// </summary>
        private readonly SbepMessageExecutor _executor = new SbepMessageExecutor();
        private ICommunicationPipe _transportPipe;

        protected SBEPBaseMessage()
        {
            // By default a trailing checksum byte is added and no flags are set, which means
            // 3-byte addresses.
            AddCheckSum = true;
            OperationFlag = 0;
        }

        public ICommunicationPipe TransportPipe
        {
            get { return _transportPipe; }
            set
            {
                _transportPipe = value;
                _executor.CommPipe = value;
            }
        }

        public SbepMessageExecutor Executor
        {
            get { return _executor; }
        }

        /// <summary>
        /// SBEPCommon.RequestExtendedAddress (0x1) for 4-byte addresses; 0x2 to read all data from the address.
        /// </summary>
        public uint OperationFlag { get; set; }

        /// <summary>
        /// When set, each subclass adds one byte to its command buffer and fills it through
        /// SBEPCommon.AddCheckSum.
        /// </summary>
        public bool AddCheckSum { get; set; }

        protected byte[] InternalDataToWrite { get; set; }

        protected abstract TetraMsgOpResult BaseBuildCommandMessage();

        /// <summary>
        /// The default accepts any reply as Success.
        /// </summary>
        protected virtual TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            return TetraMsgOpResult.Success;
        }

        /// <summary>
        /// Logs the reply that failed to parse; its callers log before they set OperationResult.
        /// </summary>
        protected void LogStatusInformation(string who)
        {
            LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("{0} failed on reply: {1}", who, _myReplyMessageBuffer == null ? "none" : System.BitConverter.ToString(_myReplyMessageBuffer));
        }
    }
}
