/*
 * Shared helpers for the SBEP message classes: a bounds-checked copy that reverses byte order, a
 * reader that takes the 16-bit big-endian opcode from the start of a reply, and a one-byte
 * checksum writer. Get_uOpCode relies on ReverseBytesAndCopy to turn network order into the order
 * BitConverter reads, which is host order. Failures are reported as TetraMsgOpResult values rather
 * than thrown.
 */
using System;

namespace Pritatro.Common.Communication
{
    public static class SBEPCommon
    {
        /// <summary>OperationFlag bit for 4-byte addresses (SBEPOpFlag.SBEP_A4S2).</summary>
        public const uint RequestExtendedAddress = 0x1;

        /// <summary>First byte the boot code answers a raw status request with.</summary>
        public enum BootRevision : byte
        {
            Boot_R2_50 = 0x50,
            Boot_R1_00 = 0x60,
            Boot_Stm = 0xF5
        }

        /// <summary>
        /// Copies reverseLength bytes from srcBuffer at srcIndex to dstBuffer at dstIndex, then
        /// reverses that destination range in place; for example, source 12 34 with length 2 lands
        /// as 34 12. A null buffer, a negative length and a range that overruns either buffer are
        /// all reported as NULL_REFERENCE_ERROR. A length of 0 succeeds and changes nothing.
        /// </summary>
        public static TetraMsgOpResult ReverseBytesAndCopy(byte[] dstBuffer, int dstIndex, byte[] srcBuffer, int srcIndex, int reverseLength)
        {
            TetraMsgOpResult result = TetraMsgOpResult.UNEXPECTED_EXCEPTION_ERROR;
            bool check = true;

            if (dstBuffer == null || srcBuffer == null ||
                reverseLength < 0)
            {
                check = false;
                result = TetraMsgOpResult.NULL_REFERENCE_ERROR;
            }

            // check if reverseLength is out of index
            if (check && reverseLength > (srcBuffer.Length - srcIndex))
            {
                check = false;
                result = TetraMsgOpResult.NULL_REFERENCE_ERROR;
            }

            // The same bound applies to the destination, so the reverse never runs past the end of
            // dstBuffer.
            if (check && reverseLength > (dstBuffer.Length - dstIndex))
            {
                check = false;
                result = TetraMsgOpResult.NULL_REFERENCE_ERROR;
            }

            if (check)
            {
                // data need to be revsered
                Array.Copy(srcBuffer, srcIndex, dstBuffer, dstIndex, reverseLength);
                // The reverse works on the destination range after the copy, so srcBuffer itself
                // is left untouched.
                Array.Reverse(dstBuffer, dstIndex, reverseLength);
                result = TetraMsgOpResult.SUCCESS;
            }


            return result;
        }

        /// <summary>
        /// parse uOpCode from parse buffer 
        /// first two bytes stored in buffer are uOpCode, in network data format
        /// </summary>
        public static TetraMsgOpResult Get_uOpCode(byte[] parseBuffer, out ushort uOpCode)
        {
            TetraMsgOpResult result = TetraMsgOpResult.UNEXPECTED_EXCEPTION_ERROR;
            // uOpCode is zeroed first so that callers see 0 on any failure. A null parseBuffer
            // throws on Length, the empty catch swallows that, and UNEXPECTED_EXCEPTION_ERROR is
            // returned.
            uOpCode = 0;
            try
            {
                bool bCheck = true;

                if (parseBuffer.Length < 2)
                {
                    bCheck = false;
                    result = TetraMsgOpResult.NETWORK_DATA_FORMAT_ERROR;



                }

                if (bCheck)
                {
                    // A two-byte scratch array made from the zeroed ushort receives the first two
                    // reply bytes in reversed order. For example, reply bytes 01 02 become 02 01,
                    // which ToUInt16 reads as 0x0102 on a little-endian host.
                    byte[] byteUopCode = BitConverter.GetBytes(uOpCode);
                    result = SBEPCommon.ReverseBytesAndCopy(byteUopCode, 0,
                                            parseBuffer, 0, 2);
                    if (result != TetraMsgOpResult.SUCCESS)
                    {
                        bCheck = false;
                    }

                    if (bCheck)
                    {
                        uOpCode = BitConverter.ToUInt16(byteUopCode, 0);
                        result = TetraMsgOpResult.SUCCESS;
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Sums every byte except the last, keeps the low eight bits, and stores 0xFF minus that in
        /// the last byte, so all bytes together add up to 0xFF modulo 256. For example, 10 20 ??
        /// gives a sum of 0x30 and a checksum of 0xCF. The caller must reserve the last byte, and
        /// an empty buffer throws on the index.
        /// </summary>
        public static void AddCheckSum(byte[] buffer)
        {
            // generate checksum
            int sum = 0;
            for (int i = 0; i < buffer.Length - 1; i++)
            {
                sum += buffer[i];
            }
            buffer[buffer.Length - 1] = (byte)(0xff - (sum & 0xff));
        }
    }
}
