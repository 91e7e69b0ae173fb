/*
 * Writes a block of data to device memory at a start address and decodes the device's
 * acknowledgment. ExecuteMessage checks that InternalDataToWrite is set, builds the command with
 * BaseBuildCommandMessage, opens the port and sends it. When hasReply is false it stops after
 * sending; otherwise it extracts the reply opcode and passes the reply to ParseReplyMessage. The
 * command is the opcode, a 16-bit length, a 3- or 4-byte address and the data, with an optional
 * trailing checksum byte. A successful reply overwrites InternalStartAddress with the address the
 * device echoes.
 */
using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseWrite : SBEPBaseMessage
    {
        private uint _myStartAddress;

        protected abstract TetraMsgOpResult BuildWriteMessageBuffer();

        public override void ExecuteMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            Boolean loop = true;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;


            // A null payload fails with InvalidParameterTypeOrRange before anything is built or
            // sent.
            if (this.InternalDataToWrite == null)
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }
            if (loop)
            {
                op = BaseBuildCommandMessage();
            }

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
                // With no reply expected, a successful send is the final result and no opcode is
                // read.
                if (op != TetraMsgOpResult.Success || !this.hasReply)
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

        protected uint InternalStartAddress
        {
            get { return _myStartAddress; }
            set { this._myStartAddress = value; }
        }

        /// <summary>
        /// Limits the payload so the whole command fits in 65535 bytes. The header is 7 bytes
        /// normally (2 opcode, 2 length, 3 address) or 8 extended, plus 1 for a checksum. The
        /// largest payload is therefore 65528 normally and 65527 extended, and one less of each
        /// with AddCheckSum. For example, 65528 + 7 = 65535, which still fits the ushort
        /// commandLength. Unlike the other builders, this one leaves OperationResult to
        /// ExecuteMessage.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Byte[] bytes;
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            if (this.InternalDataToWrite == null)
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
                loop = false;
            }
            if (loop)
            {
                if (this.AddCheckSum)
                {
                    if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
                    {
                        if (this.InternalDataToWrite.Length > (65536 - 9 - 1))
                        {
                            loop = false;
                            op = TetraMsgOpResult.InvalidParameterTypeOrRange;
                        }
                    }
                    else
                    {
                        if (this.InternalDataToWrite.Length > (65536 - 8 - 1))
                        {
                            loop = false;
                            op = TetraMsgOpResult.InvalidParameterTypeOrRange;
                        }
                    }
                }
                else
                {
                    if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
                    {
                        if (this.InternalDataToWrite.Length > (65536 - 9))
                        {
                            loop = false;
                            op = TetraMsgOpResult.InvalidParameterTypeOrRange;
                        }
                    }
                    else
                    {
                        if (this.InternalDataToWrite.Length > (65536 - 8))
                        {
                            loop = false;
                            op = TetraMsgOpResult.InvalidParameterTypeOrRange;
                        }
                    }
                }
            }
            if (loop)
            {

                // This is data + 2 opcode + 2 length + 3 address. It is incremented below for the
                // 4-byte extended address, and the checksum byte is added only to the allocation.
                ushort commandLength = (ushort)(this.InternalDataToWrite.Length + 2 + 2 + 3);
                ushort opCode = (ushort)Mpm.TetraConsts.OpCode.WriteMemory;
                int optLength = 3;
                ushort length = 0;

                if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
                {
                    commandLength++;
                    optLength++;
                    opCode = (ushort)Mpm.TetraConsts.OpCode.WriteMemoryEx;
                }

                // The length field counts the address, the data and the checksum byte, but not the
                // opcode or the length field itself. With 16 data bytes and no checksum, normal
                // mode gives length 19 and a 23-byte buffer. Extended mode with a checksum gives
                // length 21 and a 25-byte buffer.
                if (this.AddCheckSum)
                {
                    length = (ushort)(this.InternalDataToWrite.Length + optLength + 1);
                    this.MyCommandBuffer = new Byte[commandLength + 1];
                }
                else
                {
                    length = (ushort)(this.InternalDataToWrite.Length + optLength);
                    this.MyCommandBuffer = new Byte[commandLength];
                }

                bytes = System.BitConverter.GetBytes(opCode);
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, bytes, 0, 2);
                if (op != TetraMsgOpResult.Success)
                    loop = false;

                if (loop)
                {
                    bytes = System.BitConverter.GetBytes(length);
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2, bytes, 0, 2);
                    if (op != TetraMsgOpResult.Success)
                        loop = false;
                }
                if (loop)
                {
                    bytes = System.BitConverter.GetBytes(this._myStartAddress);
                    // The address goes at offset 4, after the opcode and the length, using 3 or 4
                    // bytes of the value.
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2 + 2, bytes, 0, optLength);
                    if (op != TetraMsgOpResult.Success)
                        loop = false;
                }
                if (loop)
                {
                    // + 2 message size + 2 opcode + 3 option address 
                    int bytesDataOffset = 2 + 2 + optLength;
                    System.Array.Copy(this.InternalDataToWrite, 0, this.MyCommandBuffer, bytesDataOffset, this.InternalDataToWrite.Length);
                    // AddCheckSum is called only once the opcode, length, address and data are all
                    // in place.
                    if (this.AddCheckSum)
                    {
                        SBEPCommon.AddCheckSum(this.MyCommandBuffer);
                    }
                }
            }
            return op;
        }

        /// <summary>
        /// WriteOk and WriteError carry a 3-byte address at offset 2, and the Ex forms carry a
        /// 4-byte one. An Ok opcode gives Success, and the echoed address replaces _myStartAddress.
        /// An error opcode gives ReceivedWriteErrorMessage and skips the address.
        /// UnrecognizedOpcode maps to ReceivedNAKMessage and any other opcode to
        /// ReceivedInvalidReplyMessage. No status logging happens in this parser.
        /// </summary>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            int optLength = 3;

            if ((buffer == null) || (buffer.Length <= 2))
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }
            if (loop)
            {
                switch (uOpCode)
                {
                    case (ushort)Mpm.TetraConsts.OpCode.WriteOk:
                    case (ushort)Mpm.TetraConsts.OpCode.WriteError:
                    case (ushort)Mpm.TetraConsts.OpCode.WriteOkEx:
                    case (ushort)Mpm.TetraConsts.OpCode.WriteErrorEx:
                        {
                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteOkEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteErrorEx)
                                optLength++;

                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteOkEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteOk)
                                op = TetraMsgOpResult.Success;
                            else if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteErrorEx ||
                                uOpCode == (ushort)Mpm.TetraConsts.OpCode.WriteError)
                            {
                                op = TetraMsgOpResult.ReceivedWriteErrorMessage;
                                // this is negative response, we don't want to check it.
                                loop = false;
                            }
                            else
                            {
                                op = TetraMsgOpResult.ReceivedWriteErrorMessage;
                                // this is negative response, we don't want to check it.
                                loop = false;
                            }

                            if (loop)
                            {
                                // If this copy fails, op carries the failure and _myStartAddress
                                // keeps the requested address.
                                Byte[] bytes = System.BitConverter.GetBytes(this._myStartAddress);
                                op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 2, optLength);
                                if (op == TetraMsgOpResult.Success)
                                {
                                    _myStartAddress = System.BitConverter.ToUInt32(bytes, 0);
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

                OperationResult = op;
            }

            return op;
        }
    }
}
