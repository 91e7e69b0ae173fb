/*
 * Sends a device configuration query and decodes the reply into a buffer size and one reserved
 * byte. ExecuteMessage chains BaseBuildCommandMessage, port opening, SendRequest, opcode
 * extraction and ParseReplyMessage. It stops at the first result that is not Success and stores
 * the last result in OperationResult. The request carries only the ConfigDevice opcode, so the
 * command is 2 bytes, or 3 when AddCheckSum reserves a trailing checksum byte. Subclasses read the
 * decoded values through InternalBufferSize and InternalReservedParam after execution.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseConfig : SBEPBaseMessage
    {
        /// <summary>
        /// Both fields are 0 after construction and change only when a DeviceVersionReply is parsed
        /// successfully.
        /// </summary>
        private ushort _myBufferSize;
        private byte _myReservedParam;

        protected SBEPBaseConfig()
            : base()
        {
            _myBufferSize = 0;
        }

        /// <summary>
        /// Same build, open, send, parse chain as the other message types here. A failed port open
        /// is reported as FailedToOpenPort rather than as a value from the executor.
        /// </summary>
        public override void ExecuteMessage()
        {
            Boolean loop = true;
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;

            op = BaseBuildCommandMessage();
            if (op != TetraMsgOpResult.Success)
            {
                loop = false;
            }
            if (loop && !this.Executor.OpenPort())
            {
                loop = false;
                op = TetraMsgOpResult.FailedToOpenPort;
            }
            if (loop)
            {
                op = this.Executor.SendRequest(true, this.MyCommandBuffer, this.hasReply, out this._myReplyMessageBuffer);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }
            }
            if (loop)
            {
                op = SBEPCommon.Get_uOpCode(this._myReplyMessageBuffer, out opCode);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }
            }
            if (loop)
            {
                op = this.ParseReplyMessage(this._myReplyMessageBuffer, opCode);
            }

            this.OperationResult = op;
        }

        protected ushort InternalBufferSize
        {
            get { return _myBufferSize; }
        }

        protected byte InternalReservedParam
        {
            get { return _myReservedParam; }
        }

        /// <summary>
        /// No address or length field is needed, so the opcode fills the whole command apart from
        /// the optional checksum byte. The extended-address flag is not consulted.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.ConfigDevice;

            if (this.AddCheckSum)
                this.MyCommandBuffer = new Byte[3];
            else
                this.MyCommandBuffer = new Byte[2];

            Byte[] fieldBytes = System.BitConverter.GetBytes(opCode);
            op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, fieldBytes, 0, 2);
            if (op != TetraMsgOpResult.Success)
            {
                loop = false;
            }

            if (loop && this.AddCheckSum)
            {
                SBEPCommon.AddCheckSum(this.MyCommandBuffer);
            }

            OperationResult = op;

            return op;
        }

        /// <summary>
        /// Only a DeviceVersionReply is decoded. The buffer size is the 16-bit value at offsets 2
        /// and 3. The reserved parameter is the byte at offset 4, taken only after the size was
        /// copied. UnrecognizedOpcode gives ReceivedNAKMessage and any other opcode
        /// ReceivedInvalidReplyMessage, and both are logged. A failed byte copy skips the log.
        /// </summary>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            bool loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            bool logFlag = true;

            if ((buffer == null) || (buffer.Length <= 2))
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }

            if (loop)
            {
                switch (uOpCode)
                {
                    case (ushort)Mpm.TetraConsts.OpCode.DeviceVersionReply:
                        {
                            // The scratch array from GetBytes is overwritten by the two reply
                            // bytes before being converted back, so its starting value does not
                            // matter.
                            Byte[] bytes = System.BitConverter.GetBytes(this._myBufferSize);
                            op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 2, 2);
                            if (op == TetraMsgOpResult.Success)
                            {
                                this._myBufferSize = System.BitConverter.ToUInt16(bytes, 0);

                                this._myReservedParam = buffer[4];
                            }
                            else
                            {
                                logFlag = false;
                            }
                            break;
                        }
                    case (ushort)Mpm.TetraConsts.OpCode.UnrecognizedOpcode:
                        {
                            op = TetraMsgOpResult.ReceivedNAKMessage;
                            break;
                        }
                    default:
                        op = TetraMsgOpResult.ReceivedInvalidReplyMessage;
                        break;
                }

                if (op != TetraMsgOpResult.Success)
                {
                    if (logFlag)
                    {
                        base.LogStatusInformation("SBEPBaseConfig");
                    }
                }

                OperationResult = op;
            }

            return op;
        }

    }
}
