/*
 * Sends a zero-flash command, ZeroFlash or ZeroFlashEx when RequestExtendedAddress is set, as a
 * bare 2-byte opcode with an optional checksum byte. ExecuteMessage builds the command, opens the
 * port and sends it. Any reply bytes land in a local array and are discarded. OperationResult is
 * therefore just the build, port or SendRequest result, and no reply opcode is checked.
 */
using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseZeroFlash : SBEPBaseMessage
    {

        public override void ExecuteMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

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
                Byte[] buf = new Byte[1];
                op = this.Executor.SendRequest(true, this.MyCommandBuffer, this.hasReply, out buf);
            }

            OperationResult = op;
        }

        /// <summary>
        /// No address is sent, so the extended flag changes only the opcode, not the 2- or 3-byte
        /// size.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.ZeroFlash;
            if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                opCode = (ushort)Mpm.TetraConsts.OpCode.ZeroFlashEx;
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
    }
}
