namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Base of the messages an <see cref="IMessageExecutor"/> carries.
    /// </summary>
    public abstract class BaseMessage : IMessage
    {
        protected byte[] _myReplyBuffer;

        protected BaseMessage()
        {
            // Default of 100 * 1000 = 100 000 ms, i.e. 100 s, until a subclass sets its own.
            ReadTimeout = 100 * 1000;
            // Defaults to expecting a reply; a subclass clears it for commands with no answer.
            hasReply = true;
        }

        /// <summary>Milliseconds the executor waits for the reply.</summary>
        public int ReadTimeout { get; protected set; }

        public bool hasReply { get; protected set; }

        public abstract int BuildCommandMessage(byte[] sendBuffer);

        public abstract void DecodeReplyMessage(byte[] replyBuffer, int offset, int length);
    }
}
