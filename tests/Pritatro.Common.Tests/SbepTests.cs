/*
 * Provides the shared serial fixture and checks SBEP messages against the radio it creates.
 * RadioTests builds one radio and a TetraCommPipe pointed at the radio's port name per test
 * instance and disposes both afterwards; xUnit makes a new instance for each test, so no radio
 * state carries between tests. SbepTests runs messages through Run, which can switch a message to
 * extended addressing first, then reads result fields or inspects the radio's memory and flags
 * directly. The executor test pushes raw bytes through radio.Send to reach checksum, NAK,
 * missing-pipe and timeout results.
 */
using System;
using System.Linq;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.Tests.StandIns;
using Xunit;

namespace Pritatro.Common.Tests
{
    // A stand-in radio on a pseudo-terminal, reached through the library's serial pipe.
    public abstract class RadioTests : IDisposable
    {
        protected readonly StandInRadio radio = new StandInRadio();
        protected readonly TetraCommPipe pipe;

        protected RadioTests()
        {
            // A read timeout of 1000 bounds each wait on the radio; the executor test later lowers
            // it to reach the no-reply result quickly.
            pipe = new TetraCommPipe { PortName = radio.PortName, ReadTimeout = 1000 };
        }

        public void Dispose()
        {
            // The pipe's port is closed before the radio is disposed, so the pipe lets go of the
            // port first.
            pipe.ClosePort();
            radio.Dispose();
        }
    }

    public class SbepTests : RadioTests
    {

        /// <summary>
        /// The extended flag sets OperationFlag to RequestExtendedAddress before ExecuteMessage;
        /// the tests pass true for the 0x12345 and 0x7FFFF0 addresses and for several identity
        /// reads.
        /// </summary>
        static T Run<T>(T message, bool extended = false) where T : SBEPBaseMessage
        {
            if (extended)
                message.OperationFlag = SBEPCommon.RequestExtendedAddress;
            message.ExecuteMessage();
            return message;
        }

        [Fact]
        public void ExecutorHandlesAckBusyNakChecksumAndTimeout()
        {
            // With ack mode on and two busy replies queued, one 8-byte read costs three requests:
            // two answered busy and a third that succeeds.
            radio.AckMode = true;
            radio.BusyReplies = 2;
            pipe.Reliable = false;
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPReadData(pipe, 0, 8)).OperationResult);
            Assert.Equal(3, radio.RequestCount);

            var executor = new SbepMessageExecutor(pipe);
            byte[] reply;
            // Requests with no command only parse what the radio pushes: this three-byte frame is
            // expected as SBEP_CORRUPT_CHECKSUM and the following two-byte reply as SBEP_NAK.
            radio.Send(new byte[] { 0xF0, 0x13, 0x00 });
            Assert.Equal(TetraMsgOpResult.SBEP_CORRUPT_CHECKSUM, executor.SendRequest(false, null, true, out reply));
            radio.Send(new byte[] { 0x12, 0x34 });
            Assert.Equal(TetraMsgOpResult.SBEP_NAK, executor.SendRequest(false, null, true, out reply));
            // An executor built without a pipe reports SBEP_COMM_PIPE_NULL as a result rather than
            // throwing.
            Assert.Equal(TetraMsgOpResult.SBEP_COMM_PIPE_NULL, new SbepMessageExecutor().SendRequest(true, new byte[1], true, out reply));
            var received = new byte[3];
            pipe.PurgeInputBuffer(); // the cases above leave a byte unread
            // The three pushed bytes are copied as received into the three-byte buffer, and the
            // call reports SBEP_RETURN_OK.
            radio.Send(new byte[] { 0xF1, 0x00, 0x0E });
            Assert.Equal(TetraMsgOpResult.SBEP_RETURN_OK, executor.SendAndReceiveMessage(false, null, true, received));
            Assert.Equal(new byte[] { 0xF1, 0x00, 0x0E }, received);

            radio.Silent = true;
            // a receive-only request that times out: the recovery re-opens the port and has no command to send again
            Assert.Equal(TetraMsgOpResult.SBEP_COMM_TIMEOUT, executor.SendRequest(false, null, true, out reply));
            // With the radio silent, the same message gives SBEP_NO_REPLY on an unreliable pipe
            // and SBEP_COMM_TIMEOUT on a reliable one, so the result depends on pipe.Reliable; the
            // short timeout keeps both waits brief.
            pipe.ReadTimeout = TetraCommConstants.SHORT_WAIT_TIME_OUT;
            Assert.Equal(TetraMsgOpResult.SBEP_NO_REPLY, Run(new SBEPConfiguration(pipe)).OperationResult);
            pipe.Reliable = true;
            Assert.Equal(TetraMsgOpResult.SBEP_COMM_TIMEOUT, Run(new SBEPConfiguration(pipe)).OperationResult);
        }

        [Fact]
        public void WriteThenReadMemoryWithShortAndExtendedAddresses()
        {
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPWriteData(pipe, 0x100, new byte[] { 1, 2, 3, 4 })).OperationResult);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Run(new SBEPReadData(pipe, 0x100, 4)).ReceivedData);

            // 700 bytes counting 0..255 and wrapping (the byte cast turns 256 into 0), written at
            // 0x12345 with the extended flag and checked both by a read and directly in the
            // radio's memory.
            byte[] big = Enumerable.Range(0, 700).Select(i => (byte)i).ToArray();
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPWriteData(pipe, 0x12345, big), true).OperationResult);
            var read = Run(new SBEPReadData(pipe, 0x12345, 700), true);
            Assert.Equal(TetraMsgOpResult.Success, read.OperationResult);
            Assert.Equal(big, read.ReceivedData);
            Assert.Equal(big, radio.Memory.Skip(0x12345).Take(700));
        }

        [Fact]
        public void UnheldAddressesFail()
        {
            // A read at 0x7FFFF0 is expected back as a NAK and a write there as a write error, not
            // a success.
            Assert.Equal(TetraMsgOpResult.ReceivedNAKMessage, Run(new SBEPReadData(pipe, 0x7FFFF0, 32), true).OperationResult);
            Assert.Equal(TetraMsgOpResult.ReceivedWriteErrorMessage, Run(new SBEPWriteData(pipe, 0x7FFFF0, new byte[4]), true).OperationResult);
        }

        [Fact]
        public void ReadsTheRadiosIdentity()
        {
            // Block "AB" holds 9,8,7,6; with offset 1 set by SBEPSetReadCPDataParam, a two-byte
            // read returns bytes 1 and 2, which are 8 and 7.
            radio.CPData["AB"] = new byte[] { 9, 8, 7, 6 };
            Assert.Equal(radio.HwID, Run(new SBEPGetHwID(pipe)).HwID);
            var flash = Run(new SBEPFlashType(pipe));
            Assert.Equal(radio.FlashVID, flash.FlashVID);
            Assert.Equal(radio.FlashPID, flash.FlashPID);
            Assert.Equal(radio.UID, Run(new SBEPGetUID(pipe), true).UID);
            Assert.Equal(radio.TEI, Run(new SBEPGetTEI(pipe)).TEI);
            Assert.Equal(radio.SessionID, Run(new SBEPGetSessionID(pipe)).SessionID);
            // Only the first byte of the radio's BootReason is expected in the parsed reply.
            Assert.Equal(radio.BootReason[0], Run(new SBEPGetBootModeReason(pipe)).BootReason);
            Assert.Equal(radio.PlatformInfo, Run(new SBEPGetPlatformInfo(pipe), true).Data);
            Assert.Equal(radio.HwConfig, Run(new SBEPReadHwConfig(pipe, 6)).Data);
            Assert.Equal(radio.FDT, Run(new SBEPReadFDTTable(pipe), true).FDTTable);
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPSetReadCPDataParam(pipe, 1, "AB")).OperationResult);
            Assert.Equal(new byte[] { 8, 7 }, Run(new SBEPReadCPData(pipe) { Size = 2 }).Data);
        }

        [Fact]
        public void FlashHousekeeping()
        {
            // The bytes 1, 2, 3 and 0xFF sum to 261, which is 0x105; the checksum must match with
            // both short and extended addressing.
            Run(new SBEPWriteData(pipe, 0x10, new byte[] { 1, 2, 3, 0xFF }));
            var sum = Run(new SBEPCheckSum(pipe, 0x10, 4));
            Assert.Equal(TetraMsgOpResult.Success, sum.OperationResult);
            Assert.Equal(0x105, sum.CheckSum);
            Assert.Equal(0x105, Run(new SBEPCheckSum(pipe, 0x10, 4), true).CheckSum);
            Assert.Equal(radio.BufferSize, Run(new SBEPConfiguration(pipe)).BufferSize);

            // The range 0x10 to 0x12 covers bytes 0x10 and 0x11 only: zeroing sets them to 0,
            // erasing sets them to 0xFF, the 3 at 0x12 is untouched, and the erase reply's
            // AddressInfo holds the start 0x10.
            Run(new SBEPSetEraseRange(pipe, 0x10, 0x12));
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPZeroFlash(pipe)).OperationResult);
            Assert.Equal(new byte[] { 0, 0, 3 }, radio.Memory.Skip(0x10).Take(3));
            var erase = Run(new SBEPEraseFlash(pipe));
            Assert.Equal(TetraMsgOpResult.Success, erase.OperationResult);
            Assert.Equal(0x10u, erase.AddressInfo);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 3 }, radio.Memory.Skip(0x10).Take(3));

            // A status read in ack mode is expected to return 0xFF and to leave the pipe marked
            // unreliable.
            radio.AckMode = true;
            var status = Run(new SBEPStatus(pipe));
            Assert.Equal(TetraMsgOpResult.Success, status.OperationResult);
            Assert.Equal(0xFF, status.Status);
            Assert.False(pipe.Reliable);
        }

        [Fact]
        public void ControlCommandsChangeTheRadiosState()
        {
            var fdt = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
            // Fifteen control messages, each expected to succeed; their effects are then checked
            // on the radio's fields in one pass.
            SBEPBaseMessage[] commands =
            {
                new SBEPSetVerifyFlag(pipe, true), new SBEPSetMemoryType(pipe, MEMORY_TYPE.MT_SRAM),
                new SBEPSetEraseRange(pipe, 0x11223344, 0x55667788), new SBEPDecompressData(pipe, true),
                new SBEPInitFsLibrary(pipe), new SBEPProgrammMagicKey(pipe), new SBEPSetBaseHwID(pipe, 0x4321),
                new SBEPCompressReadData(pipe, true), new SBEPSetReadDataSize(pipe, 0x200), new SBEPSetSessionID(pipe, 0x0BADF00D),
                new SBEPWriteFDTTable(pipe, fdt), new SBEPSetReadCPDataParam(pipe, 0x10203, "CD"), new SBEPRestorePDV2Radio(pipe),
                new SBEPSetCorruptFlag(pipe), new SBEPTurnRadioOff(pipe)
            };
            foreach (var command in commands)
                Assert.Equal(TetraMsgOpResult.Success, Run(command).OperationResult);

            Assert.True(radio.Verify && radio.Decompress && radio.FsInitialized && radio.MagicKeyProgrammed && radio.Compress);
            Assert.True(radio.RestoredPDV2 && radio.CorruptFlag && radio.PoweredOff);
            // MT_SRAM reaches the radio as 0x80, and the stored erase end is one less than the
            // 0x55667788 passed, matching the exclusive end seen in the erase test.
            Assert.Equal(0x80, radio.MemoryType);
            Assert.Equal(0x11223344u, radio.EraseBegin);
            Assert.Equal(0x55667787u, radio.EraseEnd);
            Assert.Equal(0x4321, radio.BaseHwID);
            Assert.Equal(0x200, radio.ReadDataSize);
            Assert.Equal(fdt, radio.FDT);
            Assert.Equal("CD", radio.CPBlockID);
            Assert.Equal(0x10203u, radio.CPOffset);
            // The session ID set in the batch is read back through a separate request.
            Assert.Equal(0x0BADF00Du, Run(new SBEPGetSessionID(pipe)).SessionID);

            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPCleanCorruptFlag(pipe)).OperationResult);
            Assert.False(radio.CorruptFlag);
            // After a mode 2 reset the radio still answers the next command, and the mode is
            // recorded.
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPResetRadio(pipe, 2)).OperationResult);
            Assert.Equal(TetraMsgOpResult.Success, Run(new SBEPSetVerifyFlag(pipe, false)).OperationResult);
            Assert.Equal(2, radio.ResetMode);
        }
    }
}
