/*
 * Shared numeric, byte and string constants for the secure encode and decode classes: chunk size,
 * byte-order-mark bytes and the separators used to build exception text.
 */
using System;

namespace Pritatro.Common.Communication.TetraSecurity
{
    public static class CSecureConstants
    {
        #region Constants

        public const Int32 ZERO = 0x0;

        /// <summary>
        /// Count of the three UTF8_BOM bytes below, used as the copy offset in EncryptFile_Old.
        /// </summary>
        public const Int32 UTF8_BOM_SIZE = 0x3;

        public const Int32 UTF16_BOM_SIZE = 0x2;

        /// <summary>
        /// 1024 bytes: the chunk size of each read in the encrypt loop and the size of CEncode's
        /// buffer.
        /// </summary>
        public const Int32 READ_SIZE = 0x400;

        public const Byte UTF8_BOM1 = 0xEF;

        public const Byte UTF8_BOM2 = 0xBB;

        public const Byte UTF8_BOM3 = 0xBF;

        public const Byte UTF16_BE_BOM1 = 0xFE;

        public const Byte UTF16_BE_BOM2 = 0xFF;

        public const Byte UTF16_LE_BOM1 = 0xFF;

        public const Byte UTF16_LE_BOM2 = 0xFE;

        public const string PIPE = "|";

        public const string SECURE = "Secure";

        public const string COMMA_SPACE = ", ";
        /// <summary>
        /// NULL char
        /// </summary>
        public const Char NULL_CHAR = '\0';
        #endregion Constants
    }
}
