/*
 * Sends a five-byte parameter version report reply to the radio without waiting for an answer and
 * stores the send result in OperationResult. hasReply is set false in both constructors and again
 * while the buffer is built, so the send never waits for a reply.
 */
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class RPVerReqReply : RPBaseMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RPVerReqReply()
        {           
            hasReply = false;
        }

        public RPVerReqReply(ICommunicationPipe transPipe)
        {
            this.TransportPipe = transPipe;
            hasReply = false;
        }

        /// <summary>
        /// Execute the message
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("RPProtocol.RPVerReqReply");
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            BuildCommandMessageInternal();
            byte[] dummy;
            // Any bytes returned through the out parameter go to a local and are discarded.
            enumResult = Executor.SendRequest(HasCommand, MyCommandBuffer, hasReply, out dummy);

            this.OperationResult = enumResult;
            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("RPProtocol.RPVerReqReply", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            TetraMsgOpResult enumResult = TetraMsgOpResult.OP_SUCCESS;
            // Layout: [0] message type, [1..2] count of bytes that follow (0, 2), [3] message ID,
            // [4] a zero byte.
            MyCommandBuffer = new byte[5];
            MyCommandBuffer[0] = RPConstants.RP_MESSAGE_TYPE;
            MyCommandBuffer[1] = 0;
            MyCommandBuffer[2] = 2;
            // message type and command
            MyCommandBuffer[3] = RPMessageID.RP_PARAMETER_VERSION_REPORT_REPLY;
            //Unknown purpose
            MyCommandBuffer[4] = 0;

            hasReply = false;
            return enumResult;
        }
    }
}
