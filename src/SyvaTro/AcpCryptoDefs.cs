/*
 * Shared constants that fix the layout and key derivation of encrypted data; changing any of them
 * changes how data is written or keyed, so data produced before the change would no longer
 * decrypt.
 */
namespace SyvaTro
{
    using System;

    /// <summary>
    /// Data structure to store Crypto Definations.
    /// </summary>
    internal static class AcpCryptoDefs
    {
        internal const int ACP_AES_KEY_LENGTH = 256;
        internal const int ACP_AES_BLOCK_SIZE = 128;
        internal const int ACP_AES_IV_LENGTH = 16;

        internal const int ACP_MIN_SALT_LEN = 4;
        internal const int ACP_MAX_SALT_LEN = 128;
        internal const int ACP_START_ENCRYPT = 9;
        /// <summary>
        /// ExtractHeader takes the byte at this offset of the stream's first ten bytes as the
        /// header length, so a header can be at most 255 bytes long.
        /// </summary>
        internal const int ACP_HDR_LEN_ADDR = 7;
        internal const int ACP_HDR_KEY1_ADDR = 5;
        internal const int ACP_HDR_KEY2_ADDR = 6;
        internal const int ACP_HDR_KEY3_ADDR = 8;

        // Random numbers for generating permutations for algorithm security.
        internal const int ACP_RANDOM_GEN1 = 25173;
        internal const int ACP_RANDOM_GEN2 = 13849;
        internal const int ACP_RANDOM_MODULUS = 0x100; // Mod By 256.
        internal const int ACP_PASSWD_MODULUS = 0x400; // Mod By 1024.
        internal const int ACP_RANDOM_TIME_MODULUS = 0x10000; // Mod By 65536.

        internal const int ACP_HASH_LENGTH = 20;

        /// <summary>
        /// GetIndexes reads randomFactors[i] for i from 0 to 19, so this table needs at least
        /// twenty entries.
        /// </summary>
        internal static readonly int[] randomFactors = {47381, 11, 5443, 11927, 33289,
                                                     3083, 5443, 21013, 6373, 997,
                                                     36929, 557, 1231, 10211, 29587,
                                                     8831, 4133, 16811, 12713, 21013}; 
    }
}
