/*
 * Pairs an inner message with an executor ID and forwards building and decoding straight to that
 * message, adding no bytes of its own; the wrapper itself never reads the ID.
 */
namespace Pritatro.Common.Communication
{
    public class MultiPipeMessageWrapper : BaseMessage
    {
        public int ExecutorID { get; private set; }
        public IMessage Message { get; private set; }

        public MultiPipeMessageWrapper(int executorID, IMessage wrappedMessage)
        {
            ExecutorID = executorID;
            Message = wrappedMessage;
        }

        public override int BuildCommandMessage(byte[] sendBuffer)
        {
            return Message.BuildCommandMessage(sendBuffer);
        }

        public override void DecodeReplyMessage(byte[] replyBuffer, int offset, int length)
        {
            Message.DecodeReplyMessage(replyBuffer, offset, length);
        }
    }
}
