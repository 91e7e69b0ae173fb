/*
 * Implements ISecure by forwarding each encrypt and decrypt call to a CEncode or a CDecode,
 * together with one TripleDESCryptoServiceProvider created in the constructor. On the encrypt path
 * CEncode copies the key and IV onto that shared provider on every call, so the values last set
 * stay on it between calls. Disposing clears the provider and disposes both helpers.
 */
using System;
using System.Security.Cryptography;

namespace Pritatro.Common.Communication.TetraSecurity
{
    /// <summary>
    /// This class encodes and decodes the input file
    /// </summary>
    ///
    internal class CEncodeDecode : ISecure, IDisposable
    {
        #region Private Member Variables

        /// <summary>
        /// Object of the class CEncode for performing encryption of the file contents
        /// </summary>
        private CEncode encode;

        /// <summary>
        /// Object of the class CDecode for performing decryption of the file contents
        /// </summary>
        private CDecode decode;

        /// <summary>
        /// One provider is shared by every encrypt and decrypt call on this instance.
        /// </summary>
        private TripleDESCryptoServiceProvider cryptoService;

        #endregion Private Member Variables

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public CEncodeDecode()
        {
            try
            {
                #region Initialize Private Member Variables

                encode = new CEncode();
                decode = new CDecode();
                cryptoService = new TripleDESCryptoServiceProvider();
                #endregion Initialize Private Member Variables
            }
            catch
            {
                // A failure creating either helper or the provider is reported as
                // FAIL_TO_CONSTRUCT_SECURE; the original exception is not passed into it.
                CSecureException secureException = new CSecureException((uint)CSecureExceptionHRESULT.FAIL_TO_CONSTRUCT_SECURE,
                CSecureConstants.SECURE,
                this.GetType().ToString() + CSecureConstants.COMMA_SPACE + "CEncodeDecode",
                Environment.StackTrace);
                throw secureException;
            }
        }

        #endregion Constructor

        #region ISecure Members

        /// <summary>
        /// CEncode rejects a null bufferOut, so callers must pass an existing array, which is then
        /// replaced by the ciphertext.
        /// </summary>
        public void EncryptFile(Byte[] bufferIn, ref Byte[] bufferOut, Byte[] key, Byte[] IV)
        {
            encode.EncryptFile(bufferIn, ref bufferOut, cryptoService, key, IV);
        }

        /// <summary>
        /// Variant that encrypts the plaintext with a UTF-8 BOM put in front of it.
        /// </summary>
        public void EncryptFile_Old(Byte[] bufferIn, ref Byte[] bufferOut, Byte[] key, Byte[] IV)
        {
            encode.EncryptFile_Old(bufferIn, ref bufferOut, cryptoService, key, IV);
        }

        public void DecryptFile(Byte[] bufferIn, ref Byte[] bufferOut, Byte[] key, Byte[] IV)
        {
            decode.DecryptFile(bufferIn, ref bufferOut, cryptoService, key, IV);
        }

        public void DecryptFile_Old(Byte[] bufferIn, ref Byte[] bufferOut, Byte[] key, Byte[] IV)
        {
            decode.DecryptFile_Old(bufferIn, ref bufferOut, cryptoService, key, IV);
        }

        #endregion ISecure Members

        #region Disposable Members

        /// <summary>
        /// dispose method to release unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.cryptoService != null)
                {
                    // Clear releases the provider's resources, but the field keeps its reference.
                    cryptoService.Clear();
                }

                if (this.encode != null)
                {
                    encode.Dispose();
                    this.encode = null;
                }

                if (this.decode != null)
                {
                    decode.Dispose();
                    this.decode = null;
                }
            }
        }

        #endregion Disposable Members
    }
}
