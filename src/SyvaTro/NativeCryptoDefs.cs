/*
 * Constants passed to the native CryptoAPI calls: the provider name, the context flag and provider
 * type, and the algorithm identifiers.
 */
namespace SyvaTro
{
    using System;

    #region Enums
    [Flags]
    public enum dwFlagAcquireContext : uint
    {
        VERIFY = 0xF0000000,
    }

    public enum ProviderType : uint
    {
        RSA_FULL = 1
    }
    #endregion

    /// <summary>
    /// Native declarations for Cryptogrphic API.
    /// </summary>
    internal class NativeCryptoDefs
    {
        public const string MSFT_DEFAULT_PROVIDER = "Microsoft Base Cryptographic Provider v1.0";

        public const UInt32 ANY_ALGORITHM_TYPE = 0;
        public const UInt32 HASH_ALGORITHM = 0x00008000;
        public const UInt32 HASH_SUB_ID_MD5 = 3;
        /// <summary>
        /// Identifiers are ORed together from class, type and sub-id: MD5 gives 0x8000 | 3 =
        /// 0x8003, and RC4 below gives 0x6000 | 0x800 | 1 = 0x6801.
        /// </summary>
        public const UInt32 MD5_ALGORITHM = HASH_ALGORITHM | HASH_SUB_ID_MD5;

        public const UInt32 STREAM_ALGORITHM_TYPE = 0x00000800;
        public const UInt32 ENCRYPTION_ALGORITHM  = 0x00006000;
        public const UInt32 STREAM_CIPHER_SUB_ID_RC4 = 1; 
        public const UInt32 RC4_ALGORITHM = ENCRYPTION_ALGORITHM | STREAM_ALGORITHM_TYPE | STREAM_CIPHER_SUB_ID_RC4;

    }
}
