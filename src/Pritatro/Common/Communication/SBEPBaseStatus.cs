/*
 * Queries the device's flash status, returning a status byte and an address. When the pipe is in
 * reliable mode, it first runs a one-byte handshake that checks which boot code answers.
 * ExecuteMessage suppresses the USB analyzer trigger on the TetraCommPipe for the whole exchange.
 * It builds the command, opens the port, runs SetCommunicationType if Reliable is set, then sends
 * the request, extracts the opcode and parses the reply. SetCommunicationType reuses the command
 * buffer that BaseBuildCommandMessage built, so building must come first. The trigger is restored
 * before OperationResult is stored.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using Pritatro.Common.SBEPProtocol;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public abstract class SBEPBaseStatus : SBEPBaseMessage
    {
        private byte _myStatus;
        private uint _myStartAddress;

        protected SBEPBaseStatus()
            : base()
        {
            _myStartAddress = 0;
            // The status starts as FlashStatus.Empty and the address as 0 until a
            // ReportStatusFlash reply is parsed.
            _myStatus = (byte)Mpm.TetraConsts.FlashStatus.Empty;
        }

        public override void ExecuteMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.Undefined;

            #region Turn off USB Analyzer Trigger
            (Executor.CommPipe as TetraCommPipe).SupressTriggerUSBAnalyzer = true;
            #endregion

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
            // the comm pipe must be a TetraCommPipe; if it is in reliable mode,
            // synchronize with the boot code first
            TetraCommPipe commPipe = this.Executor.CommPipe as TetraCommPipe;
            // The handshake below uses TetraCommPipe members, so any other pipe type stops the
            // exchange with UnexpectedCommPipeError.
            if (commPipe == null)
            {
                loop = false;
                op = TetraMsgOpResult.UnexpectedCommPipeError;
            }
            // The handshake's outcome is not checked here, and SendRequest follows whatever it
            // found. Its only lasting effect is that Reliable is cleared when the Boot_R2_50 byte
            // answers.
            if (loop && commPipe.Reliable)
            {
                SetCommunicationType();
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

            #region Restore USB Analyzer Trigger
            (Executor.CommPipe as TetraCommPipe).SupressTriggerUSBAnalyzer = false;
            #endregion

            OperationResult = op;
        }

        protected byte InternalStatus
        {
            get { return _myStatus; }
        }

        protected uint InternalStartAddress
        {
            get { return _myStartAddress; }
        }

        /// <summary>
        /// Only the QueryStatusFlash opcode is sent, or QueryStatusFlashEx with
        /// RequestExtendedAddress. The command is 2 bytes, or 3 with the checksum byte.
        /// </summary>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            ushort opCode = (ushort)Mpm.TetraConsts.OpCode.QueryStatusFlash;
            if ((this.OperationFlag & SBEPCommon.RequestExtendedAddress) > 0)
            {
                opCode = (ushort)Mpm.TetraConsts.OpCode.QueryStatusFlashEx;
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
        /// ReportStatusFlash puts the status byte at offset 2 and a 3-byte address at offset 3, and
        /// ReportStatusFlashEx widens the address to 4 bytes. UnrecognizedOpcode gives
        /// ReceivedNAKMessage and any other opcode ReceivedInvalidReplyMessage. Unlike the other
        /// parsers here, every non-Success result is logged, including a failed address copy.
        /// </summary>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            int optAddrLength = 3;

            if ((buffer == null) || (buffer.Length <= 2))
            {
                loop = false;
                op = TetraMsgOpResult.InvalidParameterTypeOrRange;
            }
            if (loop)
            {
                switch (uOpCode)
                {
                    case (ushort)Mpm.TetraConsts.OpCode.ReportStatusFlash:
                    case (ushort)Mpm.TetraConsts.OpCode.ReportStatusFlashEx:
                        {
                            if (uOpCode == (ushort)Mpm.TetraConsts.OpCode.ReportStatusFlashEx)
                                optAddrLength++;

                            // The status byte is stored before the address is read, so it is
                            // updated even when the address copy fails.
                            this._myStatus = buffer[2];

                            Byte[] bytes = System.BitConverter.GetBytes(this._myStartAddress);
                            op = SBEPCommon.ReverseBytesAndCopy(bytes, 0, buffer, 3, optAddrLength);
                            if (op != TetraMsgOpResult.Success)
                            {
                                loop = false;
                            }
                            if (loop)
                            {
                                this._myStartAddress = System.BitConverter.ToUInt32(bytes, 0);
                                op = TetraMsgOpResult.Success;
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
                    base.LogStatusInformation("SBEPBaseStatus");

                }

                OperationResult = op;
            }

            return op;
        }

        /// <summary>
        /// Purges both pipe buffers so stale bytes are not read as the answer, sends the raw
        /// command with SendMessage, then reads one byte at a time. Boot_R1_00 means the message
        /// collided with the boot code's cycle, so the read repeats. Boot_R2_50 ends the loop and
        /// clears Reliable. Boot_Stm ends it and leaves Reliable set. No byte, or any other byte,
        /// ends it as FailedToReceiveReply. The result in op is not returned.
        /// </summary>
        private void SetCommunicationType()
        {
            Boolean loop = true;

            TetraMsgOpResult op = TetraMsgOpResult.Undefined;

            (Executor.CommPipe as TetraCommPipe).PurgeInputBuffer();
            (Executor.CommPipe as TetraCommPipe).PurgeOutputBuffer();
            op = this.Executor.SendMessage(this.MyCommandBuffer, this.MyCommandBuffer.Length);
            if (op != TetraMsgOpResult.Success)
            {
                loop = false;
            }

            if (loop)
            {
                int retryCount = 3;

                Boolean locLoop = false;

                // note: we could have collided with a boot code during the cycle of 100 ms timer
                // might need to re-clock the message
                do
                {
                    Byte[] buf = new Byte[1];

                    int count = this.Executor.CommPipe.ReceiveData(buf, 0, 1);

                    if (count == 0)
                    {
                        op = TetraMsgOpResult.FailedToReceiveReply;
                    }
                    // boot code in Hex
                    else if (buf[0] == (byte)SBEPCommon.BootRevision.Boot_R2_50)
                    {
                        // now set the ACK status and bail
                        op = TetraMsgOpResult.Success;
                        locLoop = true;
                    }
                    else if (buf[0] == (byte)SBEPCommon.BootRevision.Boot_R1_00)
                    {
                        // we have collided with the 100-ms expired, we will boot code,
                        // we need to re-clock
                        op = TetraMsgOpResult.ReceivedMessageInProgress;
                    }
                    else if (buf[0] == (byte)SBEPCommon.BootRevision.Boot_Stm)
                    {
                        // for whatever reason, we have received some device already in
                        // started mode, we will ignore it
                        op = TetraMsgOpResult.Success;
                    }
                    else
                    {
                        op = TetraMsgOpResult.FailedToReceiveReply;
                    }
                    // Decremented after every read: values 3, 2, 1 and 0 let the loop repeat, so
                    // at most four bytes are read. A fourth Boot_R1_00 leaves the count at -1 and
                    // ends the loop with ReceivedMessageInProgress.
                    retryCount--;
                } while ((retryCount >= 0) && (op == TetraMsgOpResult.ReceivedMessageInProgress));

                if (locLoop)
                {
                    // set this flag to say we have detected to be in boot code
                    (Executor.CommPipe as TetraCommPipe).Reliable = false;
                }

            }
        }

    }
}
