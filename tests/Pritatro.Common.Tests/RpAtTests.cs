/*
 * Sends AT and RP request messages over the shared serial pipe to the radio from RadioTests, then
 * checks each message's parsed result fields and what the radio recorded. Every test wraps a
 * message in Run, which executes it and hands the same object back so its results can be read
 * inline. Several tests change a radio property between runs to steer the next reply, so the order
 * of calls within a test matters. The last test drives an Rce image download over the same pipe
 * instead of a message object.
 */
using System;
using System.Linq;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class RpAtTests : RadioTests
    {

        /// <summary>
        /// Executes the message and returns the same instance, so a call and a check on its result
        /// fields fit in one expression.
        /// </summary>
        static T Run<T>(T message) where T : TetraBaseMessage
        {
            message.ExecuteMessage();
            return message;
        }

        [Fact]
        public void AtRadioInformation()
        {
            var info = Run(new ATGetRadioInfo(pipe));
            Assert.Equal(TetraMsgOpResult.OK, info.OperationResult);
            RadioManuInfo radioInfo = info.RadioInfo;
            // The nine expected strings are compared in order against the matching RadioManuInfo
            // fields, so one assertion covers the whole reply.
            Assert.Equal(new[] { "Pritatro", "VT5366", "041AB926D5FE061", "9999994300", "9999990003", "1.24.33.13", "4.24.03", "B82", "0050E" },
                new[] { radioInfo.Manufacturer, radioInfo.ModelType, radioInfo.TEI, radioInfo.ISSI, radioInfo.GSSI, radioInfo.swVer, radioInfo.chVer, radioInfo.OPTA, radioInfo.cpuID });

            // With a 14-character TEI on the radio, the parsed TEI is expected to come back
            // exactly as set, not padded to the 15 characters of the first reply.
            radio.AtTEI = "041AB926D5FE06"; // 14 digits, as the reply is documented
            Assert.Equal("041AB926D5FE06", Run(new ATGetRadioInfo(pipe)).RadioInfo.TEI);
        }

        [Fact]
        public void AtDmsDataBehindItsAccessCode()
        {
            Assert.Equal("LINE1\r\nLINE2\r\n", Run(new ATGetDMS(pipe, "1234")).DMSData);
            // A wrong access code is expected to give an invalid-parameter result and an empty
            // DMSData string rather than null.
            var wrong = Run(new ATGetDMS(pipe, "0000"));
            Assert.Equal(TetraMsgOpResult.TETRA_MSG_INVALID_PARAMETER, wrong.OperationResult);
            Assert.Equal("", wrong.DMSData);

            // Arguments are the new code, then the old one: after the change the radio holds 5678,
            // so erasing with 1234 must fail and erasing with 5678 must clear the text.
            Assert.Equal(TetraMsgOpResult.OK, Run(new ATChangeDMSAccessCode(pipe, "5678", "1234")).OperationResult);
            Assert.Equal("5678", radio.AccessCode);
            Assert.NotEqual(TetraMsgOpResult.OK, Run(new ATEraseDMS(pipe, "1234")).OperationResult);
            Assert.Equal(TetraMsgOpResult.OK, Run(new ATEraseDMS(pipe, "5678")).OperationResult);
            Assert.Equal("", radio.DmsText);
        }

        [Fact]
        public void AtModeChanges()
        {
            Assert.Equal(TetraMsgOpResult.OK, Run(new ATResetRadioToMassStorage(pipe)).OperationResult);
            Assert.Equal(1002, radio.FClass);
            // Each reset leaves its own FClass value on the radio; the two ATResetToProgMode forms
            // differ only in the flag and give 1000 and 1992.
            Assert.Equal(TetraMsgOpResult.OK, Run(new ATResetToProgMode(pipe)).OperationResult);
            Assert.Equal(1000, radio.FClass);
            Assert.Equal(TetraMsgOpResult.OK, Run(new ATResetToProgMode(pipe, true)).OperationResult);
            Assert.Equal(1992, radio.FClass);
            // Every value of the enum is sent in turn and the radio must record its integer value,
            // so a newly added state is covered without changing the test.
            foreach (RPDeivceState state in Enum.GetValues(typeof(RPDeivceState)))
            {
                Assert.Equal(TetraMsgOpResult.OK, Run(new ATSetRPState(pipe, state)).OperationResult);
                Assert.Equal((int)state, radio.RPState);
            }
        }

        [Fact]
        public void RpVersionReport()
        {
            // Two 16-byte packets, 1..16 and 101..116, whose 32-byte concatenation is what both
            // terminal types must return in FlashPacket.
            radio.FlashPackets.Add(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());
            radio.FlashPackets.Add(Enumerable.Range(101, 16).Select(i => (byte)i).ToArray());
            byte[] packets = radio.FlashPackets.SelectMany(p => p).ToArray();
            radio.PortableCPChanged = true;
            // Both protocol versions run a portable and then a mobile reply; for the mobile one
            // MobileControlHeadCPChanged follows protocolII, so that flag is checked as both false
            // and true.
            foreach (bool protocolII in new[] { false, true })
            {
                radio.Mobile = false;
                radio.ProtocolII = protocolII;
                var portable = Run(new RPVersionRequest(pipe));
                Assert.Equal(TetraMsgOpResult.OP_SUCCESS, portable.OperationResult);
                Assert.Equal(RPTerminalType.RP_TERMINAL_TYPE_PORTABLE, portable.TerminalType);
                Assert.Equal(protocolII, portable.ProtocolVersion == RPProtocolVersion.RP_PROTOCOL_VERSION_II);
                Assert.True(portable.PortableCPChanged);
                Assert.Equal(0x0102, portable.PortableFwVersion);
                Assert.Equal(2, portable.FlashPacketNumber);
                Assert.Equal(packets, portable.FlashPacket);

                radio.Mobile = true;
                radio.MobileControlHeadCPChanged = protocolII;
                var mobile = Run(new RPVersionRequest(pipe));
                Assert.Equal(RPTerminalType.RP_TERMINAL_TYPE_MOBILE, mobile.TerminalType);
                Assert.Equal(protocolII, mobile.MobileControlHeadCPChanged);
                Assert.False(mobile.MobileTransCPChanged);
                Assert.Equal(0x0304, mobile.MobileControlHeadFwVersion);
                Assert.Equal(0x0506, mobile.MobileTransFwVersion);
                Assert.Equal(packets, mobile.FlashPacket);
            }
            // The acknowledgement flag is checked after a 100 ms pause, giving the radio time to
            // record the reply.
            Assert.Equal(TetraMsgOpResult.OP_SUCCESS, Run(new RPVerReqReply(pipe)).OperationResult);
            System.Threading.Thread.Sleep(100);
            Assert.True(radio.VersionReportAcknowledged);
        }

        [Fact]
        public void RpTerminalId()
        {
            var portable = Run(new RPTerminalIDRequest(pipe));
            Assert.Equal(TetraMsgOpResult.OP_SUCCESS, portable.OperationResult);
            Assert.Equal(RPTerminalType.RP_TERMINAL_TYPE_PORTABLE, portable.TerminalType);
            // A portable reply carries a 32-hex-digit die ID; a mobile one carries a 16-digit
            // serial number and die ID.
            Assert.Equal("D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF", portable.ControlHeadDieID);

            radio.Mobile = true;
            var mobile = Run(new RPTerminalIDRequest(pipe));
            Assert.Equal(RPTerminalType.RP_TERMINAL_TYPE_MOBILE, mobile.TerminalType);
            Assert.Equal("0000000000C0FFEE", mobile.ControlHeadSN);
            Assert.Equal("00000000DEADBEEF", mobile.ControlHeadDieID);

            // Without a serial number the parsed ControlHeadSN reads as all F digits, while losing
            // the die ID too makes the request fail with RP_CH_NO_SN_OR_DIE_ID.
            radio.ControlHeadSN = null;
            Assert.Equal("FFFFFFFFFFFFFFFF", Run(new RPTerminalIDRequest(pipe)).ControlHeadSN);
            radio.MobileDieID = null;
            Assert.Equal(TetraMsgOpResult.RP_CH_NO_SN_OR_DIE_ID, Run(new RPTerminalIDRequest(pipe)).OperationResult);
        }

        [Fact]
        public void RpResetAndStatusIndication()
        {
            // Reset mode 2 is stored as the terminal status, which the indication pushed by
            // IndicateStatus then reports along with its ID.
            Assert.Equal(TetraMsgOpResult.OP_SUCCESS, Run(new RPResetRadio(pipe, 2)).OperationResult);
            Assert.Equal(2, radio.TerminalStatus);
            radio.IndicateStatus();
            var indication = Run(new RPGetIndication(pipe));
            Assert.Equal(TetraMsgOpResult.TETRA_MSG_RP_SUCCESS, indication.OperationResult);
            Assert.Equal("123456789ABCDEF", indication.IndicationID);
            Assert.Equal(2, (int)indication.TerminalStatus);

            // Modes 2, 3 and 4 give three different results: OP_SUCCESS, OK and
            // INVALID_INPUT_PARAMETERS.
            Assert.Equal(TetraMsgOpResult.OK, Run(new RPResetRadio(pipe, 3)).OperationResult);
            Assert.Equal(TetraMsgOpResult.INVALID_INPUT_PARAMETERS, Run(new RPResetRadio(pipe, 4)).OperationResult);
            // With no TEI on the radio the indication fails TEI validation; the second read, with
            // no new IndicateStatus call, must not report success either.
            radio.RpTEI = null;
            radio.IndicateStatus();
            Assert.Equal(TetraMsgOpResult.TETRA_MSG_INVALID_TEI, Run(new RPGetIndication(pipe)).OperationResult);
            Assert.NotEqual(TetraMsgOpResult.TETRA_MSG_RP_SUCCESS, Run(new RPGetIndication(pipe)).OperationResult);
        }

        [Fact]
        public void RceDownloadsAnImage()
        {
            var rce = new Rce { Transport = pipe };
            Assert.True(rce.OpenTransport());
            // An empty image is rejected, while the transport stays open for the real download.
            Assert.False(rce.DownloadImage(new MemoryImage()));

            // Units at 0x20000000 holding 1,2,3 and at 0x20000005 holding 9 leave a hole at
            // 0x20000003 and 0x20000004, so the radio expects start 0x20000000 and the six bytes
            // 1,2,3,0,0,9 with the hole zero-filled.
            var image = new MemoryImage { new FlashMemoryUnit(0x20000000, new byte[] { 1, 2, 3 }), new FlashMemoryUnit(0x20000005, new byte[] { 9 }) };
            Assert.True(rce.DownloadUartPatriotKernelImage(image));
            Assert.True(rce.GetAcknowledge());
            Assert.Equal(0x20000000u, radio.RceAddress);
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 9 }, radio.RceImage);
            Assert.True(rce.CloseTransport());
        }
    }
}
