namespace Pritatro.Common.Communication
{
    /// <summary>
    /// A request/reply message that an <see cref="IMessageExecutor"/> sends.
    /// </summary>
    public interface IMessage
    {
        bool hasReply { get; }

        int BuildCommandMessage(byte[] sendBuffer);

        /// <summary>
        /// offset and length mark this message's reply inside replyBuffer.
        /// </summary>
        void DecodeReplyMessage(byte[] replyBuffer, int offset, int length);
    }

    public interface IMessageExecutor
    {
        /// <summary>
        /// Results are read back from msg after this call returns.
        /// </summary>
        void SendAndReceiveMessage(IMessage msg);
    }
}
