/*
 * Reads a block of device memory. The request names a start address and an expected length, and
 * the reply is cut down to just the returned data bytes. ExecuteMessage runs
 * BaseBuildCommandMessage, opens the port, sends the request, extracts the reply opcode and calls
 * ParseReplyMessage, stopping at the first failure and storing the final result in
 * OperationResult. Subclasses set InternalStartAddress and ExpectedReadLength before executing.
 * After a successful parse, InternalStartAddress holds the address echoed by the device and
 * ReceivedData holds only the payload.
 */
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
        /// <summary>
        /// Number of data bytes in the last parsed reply. It is derived from the reply's length
        /// field and sizes the payload copy.
        /// </summary>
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
                // The reply flag is always true here rather than hasReply, because
                // ParseReplyMessage needs the reply to produce the data.
                op = this.Executor.SendRequest(true, this.MyCommandBuffer, true, out this._myReplyMessageBuffer);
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

        /// <summary>
        /// A zero ExpectedReadLength is rejected with InvalidParameterTypeOrRange. The buffer is
        /// still allocated in that case, but no field is written. Normal mode sends a 1-byte length
        /// and a 3-byte address, so the command is 2 + 1 + 3 = 6 bytes. Extended mode uses
        /// ReadMemoryEx with a 2-byte length and a 4-byte address, so it is 2 + 2 + 4 = 8 bytes.
        /// AddCheckSum adds one byte to either.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.ReadMemory;
            int optLength = 3;
            int dataLengthLength = 1;
            Boolean loop = true;
            int commandLength = 0;

            if (_myExpectedReadLength <= 0)
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }

            if (loop && (this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                optLength = 4;
                dataLengthLength = 2;
                opCode = (ushort)Mpm.TetraConsts.OpCode.ReadMemoryEx;
            }

            // SBEP_READ_LENGTH_0 replaces the length that is sent with 0 after the zero check has
            // passed. Because the field itself is overwritten, a later build on the same object
            // fails that check unless ExpectedReadLength is set again.
            if (loop && ((SBEPOpFlag.SBEP_READ_LENGTH_0 & this.OperationFlag) > 0))
            {
                this._myExpectedReadLength = 0;
            }

            commandLength = 2 + dataLengthLength + optLength;

            if (this.AddCheckSum)
                this.MyCommandBuffer = new Byte[commandLength + 1];
            else
                this.MyCommandBuffer = new Byte[commandLength];

            if (loop)
            {
                Byte[] fieldBytes = System.BitConverter.GetBytes(opCode);
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, fieldBytes, 0, 2);
                if (op != TetraMsgOpResult.Success)
                {
                    loop = false;
                }

                if (loop)
                {
                    // expected length to read
                    fieldBytes = System.BitConverter.GetBytes(this._myExpectedReadLength);
                    // Only dataLengthLength bytes of the 2-byte GetBytes output are used, so in
                    // normal mode just one byte of the length is sent.
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2, fieldBytes, 0, dataLengthLength);
                    if (op != TetraMsgOpResult.Success)
                    {
                        loop = false;
                    }
                }
                if (loop)
                {
                    // now add the 3-byte or 4-byte address
                    fieldBytes = System.BitConverter.GetBytes(this._myStartAddress);
                    // The address follows the length field: at offset 3 in normal mode and at
                    // offset 4 in extended mode.
                    op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2 + dataLengthLength, fieldBytes, 0, optLength);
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

        /// <summary>
        /// Accepts ReadMemoryBlock with a 3-byte address and ReadMemoryBlockEx with a 4-byte one.
        /// The 16-bit length at offsets 2 and 3 counts the address, the data and one further byte,
        /// so the data count is that length minus (optLength + 1). A normal reply reporting 20
        /// gives 20 - 4 = 16 data bytes, and an extended one gives 20 - 5 = 15. The echoed address
        /// follows at offset 4. Non-Success results are logged unless a byte copy failed.
        /// </summary>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            Boolean loop = true;

            int optLength = 3;

            int bytesDataOffset = 0;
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
                                optLength++;

                            Byte[] bytes = System.BitConverter.GetBytes(this._myActualReadLength);
                            op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 2, 2);
                            if (op == TetraMsgOpResult.Success)
                            {

                                this._myActualReadLength = System.BitConverter.ToUInt16(bytes, 0);
                                this._myActualReadLength -= (ushort)(optLength + 1);
                                // Zeroed so the scratch array built from it below starts as all
                                // zero bytes. For a 3-byte address the fourth byte then stays 0
                                // rather than keeping part of the old address.
                                this._myStartAddress = 0;
                            }
                            else
                            {
                                loop = false;
                                logFlag = false;
                            }

                            if (loop)
                            {
                                bytes = System.BitConverter.GetBytes(this._myStartAddress);
                                op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 4, optLength);
                                if (op == TetraMsgOpResult.Success)
                                {
                                    this._myStartAddress = System.BitConverter.ToUInt32(bytes, 0);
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
                // The data begins after the opcode (2), the length (2) and the address (3 or 4),
                // hence offset 7 or 8. The bounds check uses the stored reply buffer, which
                // ExecuteMessage passes in as buffer. A reply shorter than its length field claims
                // therefore yields ReplyMessageOutOfSpace instead of an out-of-range copy.
                if (loop)
                {
                    if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.ReadMemoryBlockEx)
                    {
                        bytesDataOffset = 8;
                    }
                    else
                    {
                        bytesDataOffset = 7;
                    }
                    if (this._myReplyMessageBuffer.Length < bytesDataOffset + this._myActualReadLength)
                    {
                        loop = false;
                        op = TetraMsgOpResult.ReplyMessageOutOfSpace;
                    }
                    if (loop)
                    {
                        byte[] data = new byte[this._myActualReadLength];
                        System.Array.Copy(buffer, bytesDataOffset, data, 0, this._myActualReadLength);
                        // From here on ReceivedData returns only the payload, not the raw reply. A
                        // failed parse leaves the raw reply in place.
                        this._myReplyMessageBuffer = data;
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


        /// <summary>
        /// Set by subclasses before a read. A successful parse overwrites it with the address
        /// echoed by the device, so reading it afterwards gives the device's value.
        /// </summary>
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

        /// <summary>
        /// Holds the raw reply until a successful ParseReplyMessage swaps in the payload.
        /// </summary>
        protected Byte[] ReceivedData
        {
            get { return _myReplyMessageBuffer; }
        }
    }
}
