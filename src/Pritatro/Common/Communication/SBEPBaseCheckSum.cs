/*
 * Builds, sends and decodes one checksum request. ExecuteMessage runs BaseBuildCommandMessage,
 * opens the executor's port, sends the command, reads the reply opcode with SBEPCommon.Get_uOpCode
 * and hands the reply to ParseReplyMessage. Each step runs only if the one before returned
 * Success, and the last result reached is stored in OperationResult. Subclasses set the start
 * address and length through the protected properties before executing. They read the device's
 * answer through InternalCheckSum once the reply has been parsed.
 */
using System;

using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;

using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
	public abstract class SBEPBaseCheckSum : SBEPBaseMessage
	{
		/// <summary>
		/// Start address and byte count placed in the request. They are set through the protected
		/// properties and must be in place before ExecuteMessage builds the command.
		/// </summary>
		private uint _myStartAddress;
		private uint _myCalculateLength;
		/// <summary>
		/// Written only by ParseReplyMessage on a checksum reply, so it keeps its previous value
		/// when a reply fails.
		/// </summary>
		private ushort _myCheckSumValue;

        /// <summary>
        /// Once loop is false every later step is skipped, so op still holds the result of the step
        /// that stopped the chain, or FailedToOpenPort when the port would not open.
        /// </summary>
        public override void ExecuteMessage()
        {
            TetraMsgOpResult op = TetraMsgOpResult.Undefined;
            bool loop = true;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;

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

		protected uint InternalStartAddress
		{
			get { return _myStartAddress ; }
			set {this._myStartAddress = value; }
		}

		protected uint InternalCalculateLength
		{
			get { return _myCalculateLength ; }
			set {this._myCalculateLength = value; }
		}

		protected ushort InternalCheckSum
		{
			get { return _myCheckSumValue ; }
		}

		/// <summary>
		/// Lays out the opcode at offset 0, then the length field, then the start address. Normal
		/// mode uses a 2-byte length and a 3-byte address, so commandSize is 2 + 2 + 3 = 7. With
		/// RequestExtendedAddress it is 2 + 4 + 4 = 10, and the opcode becomes DoChecksumEx.
		/// AddCheckSum reserves one more trailing byte, and SBEPCommon.AddCheckSum is called only
		/// if every field was copied.
		/// </summary>
		protected override TetraMsgOpResult BaseBuildCommandMessage()
		{
			Boolean loop = true;

			TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.DoCheckSum;
			int optLength = 3;
			ushort lengthFieldSize = 2;

			// RequestExtendedAddress is tested as a bit mask on OperationFlag, so any matching set
			// bit switches to the wider fields.
			if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
			{
				optLength = 4;
				lengthFieldSize = 4;
				opCode = (ushort)Mpm.TetraConsts.OpCode.DoChecksumEx;
			}

			int commandSize = 2 + lengthFieldSize + optLength;

			if (this.AddCheckSum)
				this.MyCommandBuffer = new Byte[commandSize + 1];
			else
				this.MyCommandBuffer = new Byte[commandSize];

			Byte[] fieldBytes = System.BitConverter.GetBytes(opCode);
            op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 0, fieldBytes, 0, 2);

			if (op != TetraMsgOpResult.Success)
			{
				loop = false;
			}

			if (loop)
			{
				// U16 length
				fieldBytes = System.BitConverter.GetBytes(this._myCalculateLength);
                // Only lengthFieldSize bytes of the 4-byte GetBytes output are used. In normal
                // mode only two bytes of _myCalculateLength go out, and on a little-endian machine
                // those are its low-order bytes.
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2, fieldBytes, 0, lengthFieldSize);

				if (op != TetraMsgOpResult.Success)
				{
					loop = false;
				}

			}
			if (loop)
			{
				// U32,3-byte or 4-byte start address
				fieldBytes = System.BitConverter.GetBytes(this._myStartAddress);
                // The address field starts right after the length field: at offset 4 in normal
                // mode and at offset 6 in extended mode, using 3 or 4 bytes of the address.
                op = SBEPCommon.ReverseBytesAndCopy(this.MyCommandBuffer, 2 + lengthFieldSize, fieldBytes, 0, optLength);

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

		/// <summary>
		/// A reply of two bytes or fewer is rejected, since it holds nothing past offset 1. A
		/// CheckSumCalcInFlash or CalcCheckSum reply carries the 16-bit checksum at offsets 2 and
		/// 3. UnrecognizedOpcode maps to ReceivedNAKMessage and any other opcode to
		/// ReceivedInvalidReplyMessage. Non-Success results are logged under the class name, except
		/// when copying the checksum bytes failed.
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
					case (ushort)Mpm.TetraConsts.OpCode.CheckSumCalcInFlash:
					case (ushort)Mpm.TetraConsts.OpCode.CalcCheckSum:
						{
							// GetBytes here only supplies a 2-byte scratch array. Its content is
							// replaced by the two reply bytes before being converted back to a
							// ushort.
							Byte[] bytes = System.BitConverter.GetBytes(this._myCheckSumValue);
                            op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 2, 2);
							if (op == TetraMsgOpResult.Success)
							{
								this._myCheckSumValue = System.BitConverter.ToUInt16(bytes, 0);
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
