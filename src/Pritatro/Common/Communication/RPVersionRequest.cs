/*
 * Requests the radio's parameter version report and decodes the confirm into terminal type,
 * protocol version, code plug changed flags, firmware versions and a block of flash packet data.
 * ExecuteMessage builds a four-byte request, sends it, and passes the reply to ParseReplyMessage,
 * which copies it into a zeroed 512-byte buffer and runs a chain of helpers, each only if the
 * previous one succeeded. Byte 12 packs the terminal type (low bit) and protocol version (value
 * divided by 2), and field positions after index 13 depend on both, so each helper re-decodes byte
 * 12 from the buffer instead of using the fields. Portable replies carry one flag and one firmware
 * version, mobile replies two of each, and version II widens each flag from one byte to two.
 */
using System;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication
{
    public class RPVersionRequest : RPBaseMessage
    {
        /// <summary>
        /// These stay at their constructor defaults until a reply parses; the portable fields are
        /// filled only for a portable terminal and the mobile pairs only for the other type.
        /// </summary>
        private RPProtocolVersion _protocolVer;
        private RPTerminalType _terminalType;

        private bool _portableCPChanged; 
        private bool _mobileCHCPChanged;
        private bool _mobileTransCPChanged;
        private ushort _portableFwVer;
        private ushort _mobileCHFwVer;
        private ushort _mobileTransFwVer;
        /// <summary>
        /// Null until a reply with a nonzero packet count is parsed; then holds FlashPacketNumber
        /// times 16 bytes.
        /// </summary>
        private byte[] _flashPacket;
        /// <summary>
        /// Packet count read from the reply; at most RP_VERSION_NUMBER_OF_FLASH_PACKS_MAX (20) when
        /// parsing succeeds.
        /// </summary>
        private int _flashPacketNum;

        /// <summary>
        /// Constructor.
        /// </summary>
        public RPVersionRequest()
        {
            // Both constructors set the same defaults; the second also assigns TransportPipe.
            _protocolVer = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;
            _terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            _portableCPChanged = false;
            _mobileCHCPChanged = false;
            _mobileTransCPChanged = false;
            _portableFwVer = 0;
            _mobileCHFwVer = 0;
            _mobileTransFwVer = 0;
        }

        public RPVersionRequest(ICommunicationPipe transPipe)
        {
            this.TransportPipe = transPipe;
            _protocolVer = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;
            _terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            _portableCPChanged = false;
            _mobileCHCPChanged = false;
            _mobileTransCPChanged = false;
            _portableFwVer = 0;
            _mobileCHFwVer = 0;
            _mobileTransFwVer = 0;
        }

        #region Properties

        /// <summary>
        /// Protocol version
        /// </summary>
        public RPProtocolVersion ProtocolVersion
        {
            get
            {
                return _protocolVer;
            }
        }

        /// <summary>
        /// Terminal type
        /// </summary>
        public RPTerminalType TerminalType
        {
            get
            {
                return _terminalType;
            }
        }

        /// <summary>
        /// Flag indicate if portable code plug changed
        /// </summary>
        public bool PortableCPChanged
        {
            get
            {
                return _portableCPChanged;
            }
        }

        /// <summary>
        /// Flag indicate if mobile control head code plug changed
        /// </summary>
        public bool MobileControlHeadCPChanged
        {
            get
            {
                return _mobileCHCPChanged;
            }
        }

        /// <summary>
        /// Flag indicate if mobile transceiver code plug changed.
        /// </summary>
        public bool MobileTransCPChanged
        {
            get
            {
                return _mobileTransCPChanged;
            }
        }

        /// <summary>
        /// Portable firmware version
        /// </summary>
        public ushort PortableFwVersion
        {
            get
            {
                return _portableFwVer;
            }
        }

        /// <summary>
        /// Mobile control head firmware version
        /// </summary>
        public ushort MobileControlHeadFwVersion
        {
            get
            {
                return _mobileCHFwVer;
            }
        }

        /// <summary>
        /// Mobile transceiver firmware version
        /// </summary>
        public ushort MobileTransFwVersion
        {
            get
            {
                return _mobileTransFwVer;
            }
        }

        /// <summary>
        /// Flash packet
        /// </summary>
        public byte[] FlashPacket
        {
            get
            {
                return _flashPacket;
            }
        }

        /// <summary>
        /// Flash packet numer
        /// </summary>
        public int FlashPacketNumber
        {
            get
            {
                return _flashPacketNum;
            }
        }

        #endregion

        /// <summary>
        /// Execute the message
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("RPProtocol.RPVersionRequest");
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            BuildCommandMessageInternal();
            // Uses HasCommand and hasReply from the base class; _myReplyMessageBuffer receives the
            // reply that ParseReplyMessage decodes.
            enumResult = Executor.SendRequest(HasCommand, MyCommandBuffer, hasReply, out _myReplyMessageBuffer);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }
            if (bResult)
            {
                // Parsing runs only after a successful send; otherwise the send result is kept.
                enumResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            // Set whether the send or the parse failed, so OperationResult carries the result of
            // the last step that ran.
            this.OperationResult = enumResult;
            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("RPProtocol.RPVersionRequest", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            TetraMsgOpResult enumResult = TetraMsgOpResult.OP_SUCCESS;
            // Layout: [0] message type, [1..2] count of bytes that follow (0, 1), [3] message ID.
            MyCommandBuffer = new byte[4];
            // RPMessageID: RP_PARAMETER_VERSION_REPORT_REQUEST
            MyCommandBuffer[0] = RPConstants.RP_MESSAGE_TYPE;
            // SBEP data, two bytes, write 0 0
            MyCommandBuffer[1] = 0;
            MyCommandBuffer[2] = 1;
            // message type and command
            MyCommandBuffer[3] = RPMessageID.RP_PARAMETER_VERSION_REPORT_REQUEST;
            return enumResult;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            //Validate Parameter
            if (buffer == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
                return enumResult;
            }

            // A confirm must cover indexes 0 to 13, so at least
            // RP_VERSION_REQUEST_CONFIRM_MIN_NUMBER (14) bytes.
            if (buffer.Length < RPConstants.RP_VERSION_REQUEST_CONFIRM_MIN_NUMBER)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.BUFFER_SIZE_MISMATCH;
            }

            // Zero padding means reads past the end of a short reply see 0 instead of leaving the
            // array; the farthest read, a mobile version II reply with 20 packets, ends at index
            // 22 + 320 - 1 = 341, inside 512.
            byte[] myBuffer = new byte[512];
            Array.Clear(myBuffer, 0, myBuffer.Length);
            Array.Copy(buffer, myBuffer, buffer.Length);

            //index of message ID
            int nMsgIDIdx = RPConstants.RP_MSG_ID_LOCATION;
            // Byte 3 must carry the parameter version report confirm ID; any other ID ends parsing
            // with MSGID_MISMATCH.
            if (myBuffer[nMsgIDIdx] != RPMessageID.RP_PARAMETER_VERSION_REPORT_CONFIRM)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.MSGID_MISMATCH;
            }

            if (bResult)
            {
                // Terminal type is decoded first because the flag and firmware steps below branch
                // on it.
                enumResult = GetTerminalType(myBuffer, out _terminalType);
                if (enumResult != TetraMsgOpResult.OP_SUCCESS)
                {
                    bResult = false;
                }
            }

            if (bResult)
            {
                // Version decides whether flags are one or two bytes wide, which shifts every
                // later field.
                enumResult = GetProtocolVersion(myBuffer, out _protocolVer);
                if (enumResult != TetraMsgOpResult.OP_SUCCESS)
                {
                    bResult = false;
                }
            }

            // index of cp changed flag
            if (bResult)
            {
                // Any terminal type other than portable takes the mobile path here and below.
                if (_terminalType == RPTerminalType.RP_TERMINAL_TYPE_PORTABLE)
                {                   
                    enumResult = GetPortableCPChangedFlag(myBuffer, out _portableCPChanged);                    
                }
                else
                {                    
                    enumResult = GetMobileCPChangedFlag(myBuffer, out _mobileCHCPChanged, out _mobileTransCPChanged);                    
                }

                if (enumResult != TetraMsgOpResult.OP_SUCCESS)
                {
                    bResult = false;
                }
            }

            // index of fw version
            if (bResult)
            {               
                if (_terminalType == RPTerminalType.RP_TERMINAL_TYPE_PORTABLE)
                {                    
                    enumResult = GetPortableFwVersion(myBuffer, out _portableFwVer);                
                }
                else
                {                    
                    enumResult = GetMobileFwVersion(myBuffer, out _mobileCHFwVer, out _mobileTransFwVer);                    
                }

                if (enumResult != TetraMsgOpResult.OP_SUCCESS)
                {
                    bResult = false;
                }
            }

            if (bResult)
            {
                // Last step; its result becomes the overall result when every earlier step
                // succeeded.
                enumResult = GetFlashPacket(myBuffer, out _flashPacket, out _flashPacketNum);
            }      

            return enumResult;
        }

        /// <summary>
        /// Reads the protocol version from byte 12, the byte GetTerminalType also reads.
        /// </summary>
        private TetraMsgOpResult GetProtocolVersion(
               byte[] data,
               out RPProtocolVersion protocolVer)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            // index of protocol version
            int nStartIndex = 12;
            protocolVer = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            // Only byte 12 is read, so any array of at least 13 bytes passes; the zero-padded
            // 512-byte buffer from ParseReplyMessage always does.
            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            // Get protocol version
            if (bResult)
            {
                try
                {
                    // Integer division drops the terminal-type bit: bytes 0x04 and 0x05 both give
                    // 2, which is then cast to RPProtocolVersion.
                    protocolVer = (RPProtocolVersion)(data[nStartIndex] / 2);
                }
                catch
                {
                    protocolVer = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;
                }

                enumResult = TetraMsgOpResult.OP_SUCCESS;
            }
            return enumResult;
        }

        /// <summary>
        /// Reads the terminal type from the low bit of byte 12, the same byte GetProtocolVersion
        /// divides by 2.
        /// </summary>
        private TetraMsgOpResult GetTerminalType(
                byte[] data,
                out RPTerminalType terminalType)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;

            // index of terminal type
            int nStartIndex = 12;
            terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            // Get terminal type
            if (bResult)
            {
                try
                {
                    // The remainder is 0 or 1, so the cast gives the enum member with that value;
                    // for example byte 0x05 gives 1.
                    terminalType = (RPTerminalType)(data[nStartIndex] % 2);
                }
                catch
                {
                    terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
                }

                enumResult = TetraMsgOpResult.OP_SUCCESS;
            }
            return enumResult;
        }

        /// <summary>
        /// Reads the portable code plug changed flag at index 13. It re-decodes terminal type and
        /// version from the buffer, requires a portable terminal, and reads a two-byte field for
        /// version II or a single byte otherwise; any nonzero value means changed.
        /// </summary>
        private TetraMsgOpResult GetPortableCPChangedFlag(
                byte[] data,
                out bool bCPChanged)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            RPProtocolVersion version = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;

            RPTerminalType terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            // index of cp changed flag
            int nStartIndex = 13;
            bCPChanged = false;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetTerminalType(data, out terminalType);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            if (terminalType != RPTerminalType.RP_TERMINAL_TYPE_PORTABLE)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetProtocolVersion(data, out version);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }
            // Get portable cp changed flag
            if (bResult)
            {
                if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                {
                    ushort shortFlag = BitConverter.ToUInt16(data, nStartIndex);
                    // Only zero versus nonzero matters, so the byte order of the two-byte field
                    // does not change the result.
                    bCPChanged = shortFlag != 0x00;
                }
                else
                {
                    bCPChanged = data[nStartIndex] != 0x00;
                }

                enumResult = TetraMsgOpResult.OP_SUCCESS;
            }

            return enumResult;
        }

        /// <summary>
        /// Mobile counterpart: two flags starting at index 13, transceiver first and control head
        /// after it. Version II uses bytes 13-14 and 15-16, other versions bytes 13 and 14.
        /// </summary>
        private TetraMsgOpResult GetMobileCPChangedFlag(
                byte[] data,
                out bool bCHCPChanged,
                out bool bTransChanged)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            RPProtocolVersion version = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;

            RPTerminalType terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            // index of cp changed flag
            int nStartIndex = 13;
            bCHCPChanged = false;
            bTransChanged = false;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetTerminalType(data, out terminalType);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            if (terminalType != RPTerminalType.RP_TERMINAL_TYPE_MOBILE)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetProtocolVersion(data, out version);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }
            // Get mobile cp changed flag
            if (bResult)
            {
                if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                {
                    ushort shortFlag = BitConverter.ToUInt16(data, nStartIndex);
                    bTransChanged = shortFlag != 0x00;
                    // Steps over the two-byte transceiver flag to reach the control head flag at
                    // 15.
                    nStartIndex += 2;
                    shortFlag = BitConverter.ToUInt16(data, nStartIndex);
                    bCHCPChanged = shortFlag != 0x00;
                }
                else
                {
                    // One-byte flags: transceiver at 13, control head at 14.
                    bTransChanged = data[nStartIndex] != 0x00;
                    nStartIndex += 1;
                    bCHCPChanged = data[nStartIndex] != 0x00;
                }

                enumResult = TetraMsgOpResult.OP_SUCCESS;
            }

            return enumResult;
        }       

        /// <summary>
        /// Reads the portable firmware version, which follows the code plug changed flag: at index
        /// 15 for version II (after the two-byte flag) or 14 otherwise.
        /// </summary>
        private TetraMsgOpResult GetPortableFwVersion(
               byte[] data,
               out ushort fwVersion)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            RPProtocolVersion version = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;

            RPTerminalType terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            // index of cp changed flag
            int nStartIndex = 13;
            fwVersion = 0;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetTerminalType(data, out terminalType);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            if (terminalType != RPTerminalType.RP_TERMINAL_TYPE_PORTABLE)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetProtocolVersion(data, out version);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            // Get portable firmware version
            if (bResult)
            {
                byte[] fwVer = new byte[2];
                if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                {
                    // Skips the two-byte flag for version II, the one-byte flag otherwise.
                    nStartIndex += 2;
                }
                else
                {
                    nStartIndex += 1;
                }

                // The two bytes at nStartIndex are copied into fwVer by
                // SBEPCommon.ReverseBytesAndCopy before BitConverter turns them into the version.
                enumResult = SBEPCommon.ReverseBytesAndCopy(fwVer, 0, data, nStartIndex, 2);

                // The helper's success value is SUCCESS, which is mapped to OP_SUCCESS; any other
                // result becomes INPUT_BUFFER_IS_NULL.
                if (enumResult == TetraMsgOpResult.SUCCESS)
                {
                    fwVersion = BitConverter.ToUInt16(fwVer, 0);
                    enumResult = TetraMsgOpResult.OP_SUCCESS;
                }
                else
                {
                    enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
                }
            }

            return enumResult;
        }

        /// <summary>
        /// Reads two mobile firmware versions after the two flags: transceiver first, control head
        /// two bytes later. Version II starts at 13 + 4 = 17 (then 19), other versions at 13 + 2 =
        /// 15 (then 17).
        /// </summary>
        private TetraMsgOpResult GetMobileFwVersion(
               byte[] data,
               out ushort chFwVersion,
               out ushort transFwVersion)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            RPProtocolVersion version = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;

            RPTerminalType terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            // index of cp changed flag
            int nStartIndex = 13;
            chFwVersion = 0;
            transFwVersion = 0;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetTerminalType(data, out terminalType);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            if (terminalType != RPTerminalType.RP_TERMINAL_TYPE_MOBILE)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetProtocolVersion(data, out version);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            // Get mobile firmware versions
            if (bResult)
            {
                byte[] fwVer = new byte[2];

                if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                {
                    // Version II skips two two-byte flags (4 bytes); other versions skip two
                    // one-byte flags (2 bytes).
                    nStartIndex += 2 * 2;
                }
                else
                {
                    nStartIndex += 2;
                }

                enumResult = SBEPCommon.ReverseBytesAndCopy(fwVer, 0, data, nStartIndex, 2);

                if (enumResult == TetraMsgOpResult.SUCCESS)
                {
                    transFwVersion = BitConverter.ToUInt16(fwVer, 0);
                    enumResult = TetraMsgOpResult.OP_SUCCESS;
                }
                else
                {
                    enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
                    // Clearing bResult stops the control head read when the transceiver read
                    // failed.
                    bResult = false;
                }

                if (bResult)
                {
                    nStartIndex += 2;
                    enumResult = SBEPCommon.ReverseBytesAndCopy(fwVer, 0, data, nStartIndex, 2);
                    if (enumResult == TetraMsgOpResult.SUCCESS)
                    {
                        chFwVersion = BitConverter.ToUInt16(fwVer, 0);
                        enumResult = TetraMsgOpResult.OP_SUCCESS;
                    }
                    else
                    {
                        enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
                    }
                }                
            }

            return enumResult;
        }

        /// <summary>
        /// Locates the flash packet block after the flags and firmware versions, reads its count
        /// byte and copies the count times 16 bytes that follow.
        /// </summary>
        private TetraMsgOpResult GetFlashPacket(
               byte[] data,
               out byte[] flashPacket,
               out int flashPacketNum)
        {
            bool bResult = true;
            TetraMsgOpResult enumResult = TetraMsgOpResult.ERROR_MAX;
            RPProtocolVersion version = RPProtocolVersion.RP_PROTOCOL_VERSION_INVALID;
            RPTerminalType terminalType = RPTerminalType.RP_TERMINAL_TYPE_INVALID;
            // index of parameter version report, not CP changed flag
            int nStartIndex = 13;
            flashPacket = null;
            flashPacketNum = 0;

            // Validate parameter
            if (data == null)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            if (nStartIndex >= data.Length)
            {
                bResult = false;
                enumResult = TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }

            enumResult = GetTerminalType(data, out terminalType);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            enumResult = GetProtocolVersion(data, out version);
            if (enumResult != TetraMsgOpResult.OP_SUCCESS)
            {
                bResult = false;
            }

            // Get flash packet
            if (bResult)
            {
                // Count byte index by layout: portable version II 13 + 4 = 17 (2-byte flag, 2-byte
                // version), portable other 13 + 3 = 16 (1-byte flag, 2-byte version), mobile
                // version II 13 + 8 = 21 (two 2-byte flags, two versions), mobile other 13 + 6 =
                // 19 (two 1-byte flags, two versions).
                if (terminalType == RPTerminalType.RP_TERMINAL_TYPE_PORTABLE)
                {
                    if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                    {
                        nStartIndex += 2 * 2;
                    }
                    else
                    {
                        nStartIndex += 2 + 1;
                    }
                }
                else
                {
                    if (version == RPProtocolVersion.RP_PROTOCOL_VERSION_II)
                    {
                        nStartIndex += 2 * 4;
                    }
                    else
                    {
                        nStartIndex += 2 * 3;
                    }
                }

                // Get flash packet number
                flashPacketNum = data[nStartIndex];

                // More than 20 packets is rejected with BUFFER_SIZE_MISMATCH and no data is
                // copied.
                if (flashPacketNum > RPConstants.RP_VERSION_NUMBER_OF_FLASH_PACKS_MAX)
                {
                    enumResult = TetraMsgOpResult.BUFFER_SIZE_MISMATCH;
                }
                else
                {
                    // Each packet is RP_VERSION_NUMBER_OF_FLASH_PACK_BUFFER_SIZE (16) bytes, so 3
                    // packets give 48 bytes, copied from the byte right after the count.
                    int flashPacketSize = flashPacketNum *
                       RPConstants.RP_VERSION_NUMBER_OF_FLASH_PACK_BUFFER_SIZE;

                    // A count of 0 leaves flashPacket null but still returns OP_SUCCESS.
                    if (flashPacketSize > 0)
                    {
                        byte[] byFlashPack = new byte[flashPacketSize];

                        Array.Copy(data, nStartIndex + 1, byFlashPack, 0, flashPacketSize);
                        flashPacket = byFlashPack;
                    }

                    enumResult = TetraMsgOpResult.OP_SUCCESS;
                }
            }
            return enumResult;
        }
    }
}
