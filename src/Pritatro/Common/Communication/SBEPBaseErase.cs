/*
 * Asks the device to erase flash and decodes whether it reported success and which address it
 * returned. ExecuteMessage runs BaseBuildCommandMessage, opens the port, sends the request,
 * extracts the reply opcode and calls ParseReplyMessage. It skips the rest once a step fails and
 * stores the final result in OperationResult. The request is just the QueryEraseFlash opcode, or
 * QueryEraseFlashEx when RequestExtendedAddress is set. The reply opcode decides both the outcome
 * and whether the returned address is 3 or 4 bytes long. Subclasses read that address through
 * InternalAddressInfo.
 */
using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseErase : SBEPBaseMessage
    {
        /// <summary>
        /// Address returned by an EraseOk or EraseOkEx reply. It is 0 after construction and is
        /// left unchanged by error replies.
        /// </summary>
        private uint _myAddressInfo;

        protected SBEPBaseErase()
            : base()
        {
            _myAddressInfo = 0;
        }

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
            OperationResult = op;

        }

        protected uint InternalAddressInfo
        {
            get { return _myAddressInfo; }
        }

        /// <summary>
        /// Only the opcode is sent. The extended flag changes which opcode is used but not the
        /// size, so the buffer is 2 bytes, or 3 with the checksum byte.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Boolean loop = true;
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.QueryEraseFlash;
            if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                opCode = (ushort)Mpm.TetraConsts.OpCode.QueryEraseFlashEx;
            }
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
        /// Four reply opcodes are accepted. EraseOk and EraseError use a 3-byte address, while
        /// EraseOkEx and EraseErrorEx use a 4-byte one, which is why uOptADDRLength goes from 3 to
        /// 4 for the Ex pair. An error opcode yields ReceivedEraseErrorMessage without reading the
        /// address. UnrecognizedOpcode maps to ReceivedNAKMessage and anything else to
        /// ReceivedInvalidReplyMessage. Each non-Success result is logged unless the address copy
        /// itself failed.
        /// </summary>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            Boolean loop = true;
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;
            int uOptADDRLength = 3;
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
                    case (ushort)Mpm.TetraConsts.OpCode.EraseOk:
                    case (ushort)Mpm.TetraConsts.OpCode.EraseError:
                    case (ushort)Mpm.TetraConsts.OpCode.EraseOkEx:
                    case (ushort)Mpm.TetraConsts.OpCode.EraseErrorEx:
                        {
                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseOkEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseErrorEx)
                                uOptADDRLength++;

                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseOkEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseOk)
                                op = TetraMsgOpResult.Success;
                            else if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseErrorEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.EraseError)
                            {
                                op = TetraMsgOpResult.ReceivedEraseErrorMessage;
                                // this is negative response, we don't want to check it.
                                loop = false;
                            }
                            else
                            {
                                op = TetraMsgOpResult.ReceivedWriteErrorMessage;
                                // this is negative response, we don't want to check it.
                                loop = false;
                            }
                            // Copies uOptADDRLength address bytes starting at offset 2, right
                            // after the opcode, into the 4-byte scratch array from GetBytes, then
                            // converts it to a uint.
                            if (loop)
                            {
                                Byte[] bytes = System.BitConverter.GetBytes(this._myAddressInfo);
                                op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 2, uOptADDRLength);
                                if (op == TetraMsgOpResult.Success)
                                {
                                    _myAddressInfo = System.BitConverter.ToUInt32(bytes, 0);
                                }
                                else
                                {
                                    // A failed copy still leaves a non-Success result in op, but
                                    // the status log below is skipped for it.
                                    logFlag = false;
                                }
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
                        base.LogStatusInformation("SBEPBaseErase");
                    }

                }

                OperationResult = op;
            }

            return op;
        }
    }
}
