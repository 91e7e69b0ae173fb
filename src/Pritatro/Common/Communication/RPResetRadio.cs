/*
 * Builds and sends a five-byte RP reset request carrying a target mode, and records the send
 * result in OperationResult. The constructors and the ToMode setter tie hasReply to the mode, so
 * ExecuteMessage waits for a reply for modes 0 to 2 and sends without waiting for mode 3, after
 * first checking that the mode is in range.
 */
using System;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    # region Enum

    /// <summary>
    /// Each value is written as-is into the last byte of the reset request.
    /// </summary>
    public enum RPResetMode : byte
    {
        RP_RESET_MODE_NORMAL = 0,
        RP_RESET_MODE_CHARGING = 1,
        RP_RESET_MODE_PROGRAMMING = 2,
        RP_RESET_MODE_RP = 3
    }

    #endregion

    public class RPResetRadio : RPBaseMessage
    {  
        private byte _resetMode;

        /// <summary>
        /// Only RP_RESET_MODE_RP (3) sends without expecting a reply; every other value, including
        /// out-of-range ones, sets hasReply true.
        /// </summary>
        public RPResetRadio(byte toMode)
        {
            _resetMode = toMode;
            if (toMode == (byte)RPResetMode.RP_RESET_MODE_RP)
            {
                hasReply = false;
            }
            else
            {
                hasReply = true;
            }
        }

         public RPResetRadio(ICommunicationPipe transPipe, byte toMode)
        {
            this.TransportPipe = transPipe;
            this._resetMode = toMode;
            if (toMode == (byte)RPResetMode.RP_RESET_MODE_RP)
            {
                hasReply = false;
            }
            else
            {
                hasReply = true;
            }
        }

        /// <summary>
        /// Setting the mode also recomputes hasReply, so a later ExecuteMessage uses the reply
        /// expectation of the new mode.
        /// </summary>
        public byte ToMode
        {
            set
            {
                _resetMode = value;
                hasReply = value != (byte)RPResetMode.RP_RESET_MODE_RP;
            }
            get
            {
                return _resetMode;
            }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("RPProtocol.ResetRadio");
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            // A byte cannot be below 0, so only values above 3 are rejected here; for example mode
            // 4 yields INVALID_INPUT_PARAMETERS and nothing is sent.
            if ((_resetMode < (byte)RPResetMode.RP_RESET_MODE_NORMAL) ||
                (_resetMode > (byte)RPResetMode.RP_RESET_MODE_RP))
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INVALID_INPUT_PARAMETERS;
            }

            if (bResult)
            {
                BuildCommandMessageInternal();
                enumResult = Executor.SendRequest(HasCommand, MyCommandBuffer, hasReply, out _myReplyMessageBuffer);
            }
            // Set on both paths, so a rejected mode still leaves a result for the caller.
            this.OperationResult = enumResult;
            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("RPProtocol.ResetRadio", "");
        }        

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            TetraMsgOpResult enumResult = TetraMsgOpResult.OP_SUCCESS;

            // Layout: [0] message type, [1..2] count of bytes that follow (0, 2), [3] message ID,
            // [4] mode.
            MyCommandBuffer = new byte[5];

            MyCommandBuffer[0] = RPConstants.RP_MESSAGE_TYPE;
            // SBEP data, two bytes, write 0 0
            MyCommandBuffer[1] = 0;
            MyCommandBuffer[2] = 2;
            // message type and command
            MyCommandBuffer[3] = RPMessageID.RP_RESET_REQUEST;
            MyCommandBuffer[4] = _resetMode;

            return enumResult;
        }
    }
}
