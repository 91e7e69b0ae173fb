using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Base of the RP messages, with the decoders of the 8-byte radio id whose top bits give its scheme (RPIDMask).
    /// </summary>
    public abstract class RPBaseMessage : TetraPipeMessage<RPExecutor>
    {
        /// <summary>
        /// Every id is 8 bytes, so both readers need offset + 8 bytes inside the buffer.
        /// </summary>
        private const int IdLength = 8;

        /// <summary>
        /// The base accepts any reply. Messages that decode a reply override this.
        /// </summary>
        protected virtual TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            return TetraMsgOpResult.TETRA_MSG_RP_SUCCESS;
        }

        /// <summary>An id of all 0xFF bytes is not valid.</summary>
        protected TetraMsgOpResult IsValidID(byte[] buffer, int offset, out bool valid)
        {
            valid = false;
            // A null or short buffer gives INPUT_BUFFER_IS_NULL, and valid stays false.
            if (buffer == null || buffer.Length < offset + IdLength)
            {
                return TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }
            // One byte other than 0xFF is enough to make the id valid.
            for (int i = offset; i < offset + IdLength; i++)
            {
                if (buffer[i] != 0xFF)
                {
                    valid = true;
                }
            }
            return TetraMsgOpResult.TETRA_MSG_RP_SUCCESS;
        }

        /// <summary>A TETRA equipment identity: the low 60 bits as 15 hex digits.</summary>
        protected TetraMsgOpResult GetMR55IndicationID(byte[] buffer, int offset, out string id)
        {
            return GetID(buffer, offset, 0x0FFFFFFFFFFFFFFF, "X15", out id);
        }

        protected TetraMsgOpResult GetMR56IndicationID(byte[] buffer, int offset, out string id)
        {
            return GetID(buffer, offset, 0x0FFFFFFFFFFFFFFF, "X15", out id);
        }

        /// <summary>A serial number: the 61 bits below the scheme as 16 hex digits.</summary>
        protected TetraMsgOpResult GetSNFromIndicationID(byte[] buffer, int offset, out string id)
        {
            return GetID(buffer, offset, 0x1FFFFFFFFFFFFFFF, "X16", out id);
        }

        /// <summary>A die id: the 63 bits below the die-id bit as 16 hex digits.</summary>
        protected TetraMsgOpResult GetDieIDFromIndicationID(byte[] buffer, int offset, out string id)
        {
            return GetID(buffer, offset, 0x7FFFFFFFFFFFFFFF, "X16", out id);
        }

        /// <summary>
        /// Reads 8 bytes big-endian, masks off the top bits, and prints them at a fixed width with
        /// leading zeros. Example: F1 23 45 67 89 AB CD EF with mask 0x0FFFFFFFFFFFFFFF and "X15"
        /// gives "123456789ABCDEF".
        /// </summary>
        private static TetraMsgOpResult GetID(byte[] buffer, int offset, ulong mask, string format, out string id)
        {
            id = null;
            if (buffer == null || buffer.Length < offset + IdLength)
            {
                return TetraMsgOpResult.INPUT_BUFFER_IS_NULL;
            }
            ulong value = 0;
            for (int i = offset; i < offset + IdLength; i++)
            {
                // Eight 8-bit shifts fill exactly 64 bits, so no byte is lost.
                value = (value << 8) | buffer[i];
            }
            id = (value & mask).ToString(format);
            return TetraMsgOpResult.TETRA_MSG_RP_SUCCESS;
        }
    }

    public enum RPTerminalType
    {
        RP_TERMINAL_TYPE_PORTABLE = 0,
        RP_TERMINAL_TYPE_MOBILE = 1,
        RP_TERMINAL_TYPE_INVALID = 0xFF
    }

    public enum RPProtocolVersion
    {
        RP_PROTOCOL_VERSION_II = 1,
        RP_PROTOCOL_VERSION_INVALID = 0xFF
    }

    public enum RPTerminalStatus
    {
        MODE_UNKNOWN = 0xFF
    }
}
