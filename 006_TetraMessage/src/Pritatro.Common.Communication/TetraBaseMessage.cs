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
            hasReply = true;
            OperationResult = TetraMsgOpResult.Undefined;
        }

        public byte[] MyCommandBuffer { get; set; }

        public bool hasReply { get; set; }

        public TetraMsgOpResult OperationResult { get; protected set; }

        public abstract void ExecuteMessage();
    }
}
