/*
 * Holds SBEP constants nested as Mpm.TetraConsts: the 16-bit opcodes of requests and replies, and
 * a flash status byte.
 */
namespace Pritatro.Common.SBEPProtocol
{
    public static class Mpm
    {
        public static class TetraConsts
        {
            /// <summary>
            /// SBEP request and reply codes (SBEPRequestCode, SBEPReplyCode).
            /// </summary>
            public enum OpCode : ushort
            {
                /// <summary>
                /// Zero is the default of any OpCode field that has not been set, so Undefined is
                /// what an unset value shows.
                /// </summary>
                Undefined = 0,
                ReadMemory = 0xF511,
                ReadMemoryEx = 0xF741,
                DoCheckSum = 0xF612,
                DoChecksumEx = 0xF942,
                ConfigDevice = 0xF013,
                QueryStatusFlash = 0xF014,
                QueryStatusFlashEx = 0xF144,
                QueryEraseFlash = 0xF015,
                QueryEraseFlashEx = 0xF145,
                ZeroFlash = 0xF016,
                ZeroFlashEx = 0xF146,
                WriteMemory = 0xFF17,
                WriteMemoryEx = 0xFF47,
                ReadMemoryBlock = 0xFF80,
                ReadMemoryBlockEx = 0xFFB0,
                CalcCheckSum = 0xF381,
                CheckSumCalcInFlash = 0xF3B1,
                DeviceVersionReply = 0xF482,
                ReportStatusFlash = 0xF583,
                ReportStatusFlashEx = 0xF6B3,
                WriteOk = 0xF484,
                WriteError = 0xF485,
                WriteOkEx = 0xF5B4,
                WriteErrorEx = 0xF5B5,
                // the erase replies echo the address as the write replies do
                EraseOk = WriteOk,
                /// <summary>
                /// The erase names are aliases of the write codes, not new values. A switch cannot
                /// list an alias beside its write name, and ToString on such a value may give
                /// either name.
                /// </summary>
                EraseError = WriteError,
                EraseOkEx = WriteOkEx,
                EraseErrorEx = WriteErrorEx,
                UnrecognizedOpcode = 0xF186
            }

            public enum FlashStatus : byte
            {
                Empty = 0xFF
            }
        }
    }
}
