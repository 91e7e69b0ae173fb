using System;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Definition for SBEP data request and reply code.
    /// </summary>
    public static class SBEPRequestCode
    {
        // CPS A4S2 interface
        public const ushort READ_DATA_REQ = 0xF511;
        public const ushort CHECKSUM_REQ = 0xF612;
        public const ushort CONFIGURATION_REQ = 0xF013;
        public const ushort STATUS_REQ = 0xF014;
        public const ushort ERASE_FLASH_REQ = 0xF015;/*erase flash request*/
        public const ushort ZERO_FLASH_REQ = 0xF016;
        public const ushort WRITE_DATA_REQ = 0xFF17;

        // CPS Extended A4S2 interface
        public const ushort EX_READ_DATA_REQ = 0xF741;
        public const ushort EX_CHECKSUM_REQ = 0xF942;
        /// <summary>
        /// Low byte 0x44 follows 0x42 because 0x43 is unused, so the extended set has no
        /// configuration request.
        /// </summary>
        public const ushort EX_STATUS_REQ = 0xF144;
        public const ushort EX_ERASE_FLASH_REQ = 0xF145;/*erase flash request*/
        public const ushort EX_ZERO_FLASH_REQ = 0xF146;
        public const ushort EX_WRITE_DATA_REQ = 0xFF47;
    }

    /// <summary>
    /// Definition for SBEP data reply code.
    /// </summary>
    public static class SBEPReplyCode
    {
        // CPS A4S2 interface
        public const ushort READ_DATA_REPLY = 0xFF80;
        public const ushort CHECKSUM_REPLY = 0xF381;
        public const ushort CONFIGURATION_REPLY = 0xF482;
        public const ushort STATUS_REPLY = 0xF583;
        public const ushort GOOD_WRITE_REPLY = 0xF484;
        public const ushort BAD_WRITE_REPLY = 0xF485;
        public const ushort UNSUPPORTED_OPCODE_REPLY = 0xF186;

        // CPS Extended A4S2 interface
        public const ushort EX_READ_DATA_REPLY = 0xFFB0;
        public const ushort EX_CHECKSUM_REPLY = 0xF3B1;
        /// <summary>
        /// Low byte 0xB2 is skipped, so the extended set has no configuration reply.
        /// </summary>
        public const ushort EX_STATUS_REPLY = 0xF6B3;
        public const ushort EX_GOOD_WRITE_REPLY = 0xF5B4;
        public const ushort EX_BAD_WRITE_REPLY = 0xF5B5;
    }

    /// <summary>
    /// definition for SBEPOpFlag.
    /// </summary>
    public static class SBEPOpFlag
    {
        public const UInt32 SBEP_NON_FLAG = 0x0;            // no op flag
        public const UInt32 SBEP_A4S2 = 0x1;                // set if A4S2
        public const UInt32 SBEP_READ_LENGTH_0 = 0x2;       // set to read all data from the address specified
        /// <summary>
        /// Numerically equal to SBEP_A4S2 | SBEP_READ_LENGTH_0, so a bit test for either flag also
        /// matches this value.
        /// </summary>
        public const UInt32 NOT_USE_OP_FLAG = 0x3;          // header is 0x00 0x00, this isn't a op flag
    }

    /// <summary>
    /// definition for enum SBEPSTReplyCode.
    /// </summary>
    public static class SBEPSTReplyCode
    {
        public const Byte SBEPST_ACK = 0x50;                 //  ACK			
        public const Byte SBEPST_NACK = 0x60;                // NACK
        public const Byte Undefined = 0x70;
    }

    /// <summary>
    /// definition for enum SBEPSM Reply Code.
    /// </summary>
    public static class SBEPSMReplyCode
    {
        public const int SM_GOOD_WRITE_REPLY = 0x01;
        public const int SM_BAD_WRITE_REPLY = 0x02;
        public const int SM_UNDEFINED_WRITE_REPLY = 0x03;
    }

    public static class CompressionMethod
    {
        public const Byte NO_COMPRESSION = 0x00;
        public const Byte LZRW3_COMPRESSION = 0x01;
        public const Byte FASTLZ_COMPRESSION = 0x02;
        /// <summary>
        /// 0xFF stands apart from the sequential codes 0x00 to 0x02.
        /// </summary>
        public const Byte LZRW3A_COMPRESSION = 0xFF;
    }

    public enum MEMORY_TYPE : byte
    {
        /// <summary>
        /// Zero, so default(MEMORY_TYPE) and an unset field read as None, not MT_DEFAULT.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// 0xFF has both the 0x40 flash bit and the 0x80 SRAM bit set.
        /// </summary>
        MT_DEFAULT = 0xFF,
        MT_FLASH = 0x40,
        MT_SRAM = 0x80
    }

    /// <summary>
    /// Definition for constant value.
    /// </summary>
    public static class RPConstants
    {
        public const Int32 REJECTION_VERIFY_THRESHOLD = 13;
        /// <summary>
        /// The message ID byte sits directly before the content: index 3, with content starting at
        /// index 4.
        /// </summary>
        public const Int32 RP_MSG_ID_LOCATION = 3;
        public const Byte RP_MESSAGE_TYPE = 0x00;
        public const int RP_MESSAGE_CONTENT_START_INDEX = 4;
        /// <summary>
        /// 16 hex digits, that is 8 bytes of 0xFF.
        /// </summary>
        public const string RP_INVALID_ID = "FFFFFFFFFFFFFFFF";
        /// <summary>
        /// With at most 20 packs of 16 bytes each, the pack data totals 16 × 20 = 320 bytes.
        /// </summary>
        public const int RP_VERSION_NUMBER_OF_FLASH_PACK_BUFFER_SIZE = 16;
        public const int RP_VERSION_NUMBER_OF_FLASH_PACKS_MAX = 20;
        public const int RP_VERSION_REQUEST_CONFIRM_MIN_NUMBER = 14;
    }

    /// <summary>
    /// Definition for RP Message ID.
    /// </summary>
    public static class RPMessageID
    {
        public const Byte RP_STATUS_INDICATION = 0x00;
        public const Byte RP_PARAMETER_VERSION_REPORT_REQUEST = 0x01;
        public const Byte RP_PARAMETER_VERSION_REPORT_CONFIRM = 0x02;
        public const Byte RP_RESET_REQUEST = 0x03;
        public const Byte RP_PARAMETER_VERSION_REPORT_REPLY = 0x04;
        public const Byte RP_REJECT_INDICATION = 0x05;
        public const Byte RP_TERMINAL_ID_REQUEST = 0x06;
        public const Byte RP_TERMINAL_ID_CONFIRM = 0x07;
    }

    public enum BatteryStatusMode
    {
        /// <summary>
        /// Zero, so default(BatteryStatusMode) is VOLUNTARY.
        /// </summary>
        VOLUNTARY = 0, // ContinuousSensing
        PASSIVE = 1    // ReportStatus
    }
}
