using Pritatro.Common.Communication.CommunicationPipe;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// What the SBEP, RP and AT messages share: the command sent, the reply received and the result.
    /// </summary>
    public abstract class TetraBaseMessage
    {
        protected byte[] _myReplyMessageBuffer;

        protected TetraBaseMessage()
        {
            // Replies are expected by default; a message that is only sent sets hasReply to false.
            hasReply = true;
            // Undefined marks that no outcome has been recorded for this message yet.
            OperationResult = TetraMsgOpResult.Undefined;
        }

        public byte[] MyCommandBuffer { get; set; }

        public bool hasReply { get; set; }

        public TetraMsgOpResult OperationResult { get; protected set; }

        public abstract void ExecuteMessage();
    }

    /// <summary>
    /// What the RP and AT messages share: an executor of their own that the transport pipe is handed to.
    /// </summary>
    public abstract class TetraPipeMessage<TExecutor> : TetraBaseMessage where TExecutor : TetraPipeExecutor, new()
    {
        private readonly TExecutor _executor = new TExecutor();

        protected TetraPipeMessage()
        {
            HasCommand = true;
        }

        public ICommunicationPipe TransportPipe
        {
            get { return _executor.TransportPipe; }
            // A pipe that is not a TetraCommPipe is stored as null, so a later SendRequest returns
            // NULL_REFERENCE_ERROR.
            set { _executor.TransportPipe = value as TetraCommPipe; }
        }

        public TExecutor Executor
        {
            get { return _executor; }
        }

        public bool HasCommand { get; set; }

        protected abstract TetraMsgOpResult BuildCommandMessageInternal();
    }
}
