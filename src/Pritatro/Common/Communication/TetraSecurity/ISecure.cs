/*
 * Declares a contract to encrypt or decrypt a byte buffer with a key and IV.
 */
namespace Pritatro.Common.Communication.TetraSecurity
{
    interface ISecure
    {
        /// <summary>
        /// Because bufferOut is passed by ref, an implementation can assign the caller a new array.
        /// </summary>
        void EncryptFile(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV);
        void DecryptFile(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV);
    }
}
