using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.Communication;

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
                Byte[] lfuBuf = new Byte[1];
                op = this.Executor.SendRequest(true, this.MyCommandBuffer, this.hasReply, out lfuBuf);
            }

            OperationResult = op;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.ZeroFlash;
            if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.ZeroFlashEx;
            }

            if (this.AddCheckSum)
                this.MyCommandBuffer = new Byte[3];
            else
                this.MyCommandBuffer = new Byte[2];

            Byte[] lfuU16Helper = System.BitConverter.GetBytes(lfuOpCode);
            op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, lfuU16Helper, 0, 2);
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
