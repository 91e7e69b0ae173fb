using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseRead : SBEPBaseMessage
    {
        private uint _myStartAddress;
        private ushort _myExpectedReadLength;
        private ushort _myActualReadLength;

        protected SBEPBaseRead()
            : base()
        {
            _myActualReadLength = 0;
        }

        public override void ExecuteMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;
            Boolean loop = true;

            ushort lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;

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
                op = this.Executor.SendRequest(true, this.MyCommandBuffer, true, out this._myReplyMessageBuffer);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }
            }
            if (loop)
            {
                op = SBEPCommon.Get_uOpCode(this._myReplyMessageBuffer, out lfuOpCode);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }
            }
            if (loop)
            {
                op = this.ParseReplyMessage(this._myReplyMessageBuffer, lfuOpCode);
            }

            this.OperationResult = op;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.ReadMemory;
            int lfuOptLength = 3;
            int lfuDataLengthLength = 1;
            Boolean loop = true;
            int lfuCommandLength = 0;

            if (_myExpectedReadLength <= 0)
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }

            if (loop && (this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                lfuOptLength = 4;
                lfuDataLengthLength = 2;
                lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.ReadMemoryEx;
            }

            if (loop && ((0x00000002 & this.OperationFlag) > 0))
            {
                this._myExpectedReadLength = 0;
            }

            lfuCommandLength = 2 + lfuDataLengthLength + lfuOptLength;

            if (this.AddCheckSum)
                this.MyCommandBuffer = new Byte[lfuCommandLength + 1];
            else
                this.MyCommandBuffer = new Byte[lfuCommandLength];

            if (loop)
            {
                Byte[] lfuU16Helper = System.BitConverter.GetBytes(lfuOpCode);
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, lfuU16Helper, 0, 2);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }

                if (loop)
                {
                    // expected length to read
                    lfuU16Helper = System.BitConverter.GetBytes(this._myExpectedReadLength);
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2, lfuU16Helper, 0, lfuDataLengthLength);
                    if (op != TetraMsgOpResult.Success)
                    {
                        loop = false;
                    }
                }
                if (loop)
                {
                    // now add the 3-byte or 4-byte address
                    lfuU16Helper = System.BitConverter.GetBytes(this._myStartAddress);
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2 + lfuDataLengthLength, lfuU16Helper, 0, lfuOptLength);
                    if (op != TetraMsgOpResult.Success)
                    {
                        loop = false;
                    }
                }
                if (loop && this.AddCheckSum)
                {
                    SBEPCommon.AddCheckSum(this.MyCommandBuffer);
                }
            }

            OperationResult = op;

            return op;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            Boolean loop = true;

            int lfuOptLength = 3;

            int lfuBytesDataOffset = 0;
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
                    case (ushort)Mpm.TetraConsts.OpCode.ReadMemoryBlock:
                    case (ushort)Mpm.TetraConsts.OpCode.ReadMemoryBlockEx:
                        {
                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.ReadMemoryBlockEx)
                                lfuOptLength++;

                            Byte[] lfuTmp = System.BitConverter.GetBytes(this._myActualReadLength);
                            op = SBEPCommon.ReverseBytesAndCopy(lfuTmp, 0, buffer, 2, 2);
                            if (op == TetraMsgOpResult.Success)
                            {

                                this._myActualReadLength = System.BitConverter.ToUInt16(lfuTmp, 0);
                                this._myActualReadLength -= (ushort)(lfuOptLength + 1);
                                this._myStartAddress = 0;
                            }
                            else
                            {
                                loop = false;
                                logFlag = false;
                            }

                            if (loop)
                            {
                                lfuTmp = System.BitConverter.GetBytes(this._myStartAddress);
                                op = SBEPCommon.ReverseBytesAndCopy(lfuTmp, 0, buffer, 4, lfuOptLength);
                                if (op == TetraMsgOpResult.Success)
                                {
                                    this._myStartAddress = System.BitConverter.ToUInt32(lfuTmp, 0);
                                }
                                else
                                {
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
                    loop = false;
                }
                if (loop)
                {
                    if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.ReadMemoryBlockEx)
                    {
                        lfuBytesDataOffset = 8;
                    }
                    else
                    {
                        lfuBytesDataOffset = 7;
                    }
                    if (this._myReplyMessageBuffer.Length < lfuBytesDataOffset + this._myActualReadLength)
                    {
                        loop = false;
                        op = TetraMsgOpResult.ReplyMessageOutOfSpace;
                    }
                    if (loop)
                    {
                        byte[] lfuBuffer = new byte[this._myActualReadLength];
                        System.Array.Copy(buffer, lfuBytesDataOffset, lfuBuffer, 0, this._myActualReadLength);
                        this._myReplyMessageBuffer = lfuBuffer;
                    }
                }

                if (op != TetraMsgOpResult.Success)
                {
                    if (logFlag)
                    {
                        base.LogStatusInformation("SBEPBaseRead");
                    }
                }

                OperationResult = op;
            }

            return op;
        }


        protected uint InternalStartAddress
        {
            get { return _myStartAddress; }
            set { this._myStartAddress = value; }
        }

        protected ushort ExpectedReadLength
        {
            get { return _myExpectedReadLength; }
            set { this._myExpectedReadLength = value; }
        }

        protected Byte[] ReceivedData
        {
            get { return _myReplyMessageBuffer; }
        }
    }
}
