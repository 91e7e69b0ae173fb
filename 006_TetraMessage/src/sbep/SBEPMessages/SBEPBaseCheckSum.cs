using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
	public abstract class SBEPBaseCheckSum : SBEPBaseMessage
	{
		private uint _myStartAddress;
		private uint _myCalcutateLength;
		private ushort _myCheckSumValue;

        public override void ExecuteMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;
            bool loop = true;

            ushort lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;

            op = BaseBuildCommandMessage();
            if (op != TetraMsgOpResult.Success)
            {
                loop = false;
            }
            if (loop && !Executor.OpenPort())
            {
                loop = false;
                op = TetraMsgOpResult.FailedToOpenPort;
            }
            if (loop)
            {
                op = Executor.SendRequest(true, this.MyCommandBuffer, this.hasReply, out this._myReplyMessageBuffer);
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

		protected uint InternalStartAddress
		{
			get { return _myStartAddress ; }
			set {this._myStartAddress = value; }
		}

		protected uint InternalCalculateLength
		{
			get { return _myCalcutateLength ; }
			set {this._myCalcutateLength = value; }
		}

		protected ushort InternalCheckSum
		{
			get { return _myCheckSumValue ; }
		}

		protected override TetraMsgOpResult BaseBuildCommandMessage()
		{
			Boolean loop = true;

			TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.DoCheckSum;
			int lfuOptLength = 3;
			ushort lfuLength = 2;

			if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
			{
				lfuOptLength = 4;
				lfuLength = 4;
				lfuOpCode = (ushort)Mpm.TetraConsts.OpCode.DoChecksumEx;
			}

			int lfuCommandSize = 2 + lfuLength + lfuOptLength;

			if (this.AddCheckSum)
				this.MyCommandBuffer = new Byte[lfuCommandSize + 1];
			else
				this.MyCommandBuffer = new Byte[lfuCommandSize];

			Byte[] lfuU16Helper = System.BitConverter.GetBytes(lfuOpCode);
            op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, lfuU16Helper, 0, 2);

			if (op != TetraMsgOpResult.Success)
			{
				loop = false;
			}

			if (loop)
			{
				// U16 length
				lfuU16Helper = System.BitConverter.GetBytes(this._myCalcutateLength);
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2, lfuU16Helper, 0, lfuLength);

				if (op != TetraMsgOpResult.Success)
				{
					loop = false;
				}

			}
			if (loop)
			{
				// U32,3-byte or 4-byte start address
				lfuU16Helper = System.BitConverter.GetBytes(this._myStartAddress);
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2 + lfuLength, lfuU16Helper, 0, lfuOptLength);

				if (op != TetraMsgOpResult.Success)
				{
					loop = false;
				}

			}

			if (loop && this.AddCheckSum)
			{
                SBEPCommon.AddCheckSum(this.MyCommandBuffer);
			}

			OperationResult = op;

			return op;
		}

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
					case (ushort)Mpm.TetraConsts.OpCode.CheckSumCalcInFlash:
					case (ushort)Mpm.TetraConsts.OpCode.CalcCheckSum:
						{
							Byte[] lfuTmp = System.BitConverter.GetBytes(this._myCheckSumValue);
                            op = SBEPCommon.ReverseBytesAndCopy(lfuTmp, 0, buffer, 2, 2);
							if (op == TetraMsgOpResult.Success)
							{
								this._myCheckSumValue = System.BitConverter.ToUInt16(lfuTmp, 0);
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
						base.LogStatusInformation("SBEPBaseCheckSum");
					}
				}

				OperationResult = op;
			}

			return op;
		}

	}
}
