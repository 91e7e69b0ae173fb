/*
 * Encrypts a whole byte array with Triple DES and hands the ciphertext back through a ref
 * parameter. The caller supplies the provider, key and IV, and each call copies the key and IV
 * onto that provider before creating an encryptor. The input is fed through a CryptoStream in
 * READ_SIZE chunks into a MemoryStream, whose bytes become the output. EncryptFile_Old does the
 * same after putting the three UTF-8 byte-order-mark bytes in front of the input. Both methods
 * keep their working state in instance fields, so calls on one instance must not overlap.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Pritatro.Common.Communication.TetraSecurity
{
    /// <summary>
    /// This Class is used to encrypt the files.
    /// </summary>
    ///
    public class CEncode : IDisposable
    {
        #region Private Member Variables

        /// <summary>
        /// File stream object for reading the file content from the input file
        /// </summary>
        private FileStream fileIn;

        /// <summary>
        /// File stream object for storing the encypted content of the file
        /// </summary>
        private FileStream fileOut;

        /// <summary>
        /// memory stream for storing the file content to be read
        /// </summary>
        private MemoryStream bufferIn;

        /// <summary>
        /// memory stream for storing the encrypted file content
        /// </summary>
        private MemoryStream bufferOut;

        /// <summary>
        /// Holds the CryptoStream of the latest encrypt call; it stays referenced after the call
        /// and is released only by Dispose.
        /// </summary>
        private CryptoStream cryptoStream;

        /// <summary>
        /// Input for EncryptFile_Old: the BOM followed by the caller's bytes.
        /// </summary>
        private byte[] byteIn;

        /// <summary>
        /// Reusable 1024-byte chunk buffer, allocated once in the constructor and shared by both
        /// encrypt methods.
        /// </summary>
        private byte[] bIn;

        /// <summary>
        /// Running count of bytes read so far; the read loop stops once it reaches totalLen.
        /// </summary>
        private Int64 rdlen;

        /// <summary>
        /// Number of bytes to encrypt: the input length, plus UTF8_BOM_SIZE in the _Old variant.
        /// </summary>
        private Int64 totalLen;

        /// <summary>
        /// Bytes returned by the latest Read; it can be less than READ_SIZE on the last chunk.
        /// </summary>
        private Int32 length;

        #endregion Private Member Variables

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public CEncode()
        {
            // Any failure while allocating is replaced by a CSecureException coded
            // FAIL_TO_CONSTRUCT_ENCODE; the original exception is not passed into it.
            try
            {
                #region Initialize Private Member Variables

                //1k size
                bIn = new byte[CSecureConstants.READ_SIZE];
                // Both encrypt methods reset this again, so this value matters only before the
                // first call.
                rdlen = CSecureConstants.ZERO;

                #endregion Initialize Private Member Variables
            }
            catch
            {
                CSecureException secureException = new CSecureException((uint)CSecureExceptionHRESULT.FAIL_TO_CONSTRUCT_ENCODE,
                CSecureConstants.SECURE,
                this.GetType().ToString() + CSecureConstants.COMMA_SPACE + "CEncode",
                Environment.StackTrace);
                throw secureException;
            }
        }

        #endregion Constructor

        /// <summary>
        /// The caller must pass a non-null bufferOutput even though it is replaced; on success it
        /// refers to a new array holding the ciphertext.
        /// </summary>
        public void EncryptFile(Byte[] bufferInput,
                                ref Byte[] bufferOutput,
                                    TripleDESCryptoServiceProvider cryptoService,
                                        Byte[] key,
                                            Byte[] IV)
        {
            MemoryStream inputStream = null;
            MemoryStream outputStream = null;

            try
            {
                // Any null argument fails here with NULL_REFERENCE_PASSED, before the provider's
                // key or IV is touched.
                if (bufferInput == null || bufferOutput == null || cryptoService == null || key == null || IV == null)
                {
                    CSecureException secureException = new CSecureException((uint)CSecureExceptionHRESULT.NULL_REFERENCE_PASSED,
                    CSecureConstants.SECURE,
                    this.GetType().ToString() + CSecureConstants.COMMA_SPACE + "EncryptFile",
                    Environment.StackTrace);
                    throw secureException;
                }


                rdlen = length = CSecureConstants.ZERO;
                // An empty input gives zero, so the loop is skipped and FlushFinalBlock alone
                // produces the output from the padding mode.
                totalLen = bufferInput.Length;


                #region Secure Key initialization

                //Initilaize the key, IV for encryption.
                cryptoService.Key = key;
                // Key and IV are set on the shared provider before CreateEncryptor, which uses the
                // provider's values at that moment; setting them afterwards would not affect this
                // call.
                cryptoService.IV = IV;

                #endregion Secure Key initialization

                #region Memory Stream initialization

                inputStream = new MemoryStream(bufferInput);
                outputStream = new MemoryStream();

                // Writes start at position 0, so the ciphertext overwrites these preallocated zero
                // bytes; ToArray returns everything up to the stream's final Length.
                outputStream.SetLength(bufferInput.Length);

                #endregion Memory Stream initialization

                cryptoStream = new CryptoStream(outputStream, cryptoService.CreateEncryptor(), CryptoStreamMode.Write);

                while (rdlen < totalLen)
                {
                    // Example: a 2500-byte input is read as 1024, 1024 and 452 bytes, rdlen
                    // reaches 2500 and the loop ends.
                    length = inputStream.Read(bIn, CSecureConstants.ZERO, CSecureConstants.READ_SIZE);
                    cryptoStream.Write(bIn, CSecureConstants.ZERO, length);

                    rdlen = rdlen + length;
                }

                // Encrypt
                cryptoStream.FlushFinalBlock();

                //write entire outputStream into bufferOutput
                bufferOutput = outputStream.ToArray();
            }
            catch (CSecureException)
            {
                // Exceptions already in the secure format pass through unchanged, including the
                // null-argument one thrown above.
                throw;
            }
            catch (Exception generalException)
            {
                // Other exceptions get the FAIL_TO_ENCRYPT code and a pipe put in front of their
                // Source (for example "mscorlib" becomes code|mscorlib), unless
                // CheckErrorIDExsists finds an error ID already present.
                if (CSecureException.CheckErrorIDExsists(generalException) == false)
                {
                    generalException.Source = ((uint)CSecureExceptionHRESULT.FAIL_TO_ENCRYPT).ToString() + CSecureConstants.PIPE + generalException.Source;
                }

                CSecureException.Rethrow(generalException);
            }
            finally
            {
                // By now ToArray has copied the ciphertext into a new array, so closing the
                // streams does not affect bufferOutput.
                if (inputStream != null)
                {
                    inputStream.Close();
                }

                if (outputStream != null)
                {
                    outputStream.Close();
                }
            }
        }

        /// <summary>
        /// Encrypts the input with the UTF-8 BOM put in front of it, so a 10-byte input is
        /// encrypted as 13 bytes; the checks, error codes and output handling match EncryptFile.
        /// </summary>
        public void EncryptFile_Old(Byte[] bufferInput, ref Byte[] bufferOutput, TripleDESCryptoServiceProvider cryptoService, Byte[] key, Byte[] IV)
        {
            MemoryStream inputStream = null;
            MemoryStream outputStream = null;

            try
            {
                if (bufferInput == null || bufferOutput == null || cryptoService == null || key == null || IV == null)
                {
                    CSecureException secureException = new CSecureException((uint)CSecureExceptionHRESULT.NULL_REFERENCE_PASSED,
                    CSecureConstants.SECURE,
                    this.GetType().ToString() + CSecureConstants.COMMA_SPACE + "EncryptFile",
                    Environment.StackTrace);
                    throw secureException;
                }


                rdlen = length = CSecureConstants.ZERO;
                totalLen = bufferInput.Length + CSecureConstants.UTF8_BOM_SIZE;

                #region Secure Key initialization

                cryptoService.Key = key;
                cryptoService.IV = IV;

                #endregion Secure Key initialization

                #region Byte input initialization for adding BOM

                // Index assignments 0 to 2 rely on UTF8_BOM_SIZE being 3; the caller's bytes are
                // copied in starting at that offset.
                byteIn = new Byte[totalLen];
                byteIn[0] = CSecureConstants.UTF8_BOM1;
                byteIn[1] = CSecureConstants.UTF8_BOM2;
                byteIn[2] = CSecureConstants.UTF8_BOM3;

                Array.Copy(bufferInput, 0, byteIn, CSecureConstants.UTF8_BOM_SIZE, bufferInput.Length);

                #endregion Byte input initialization for adding BOM

                #region Memory Stream initialization

                inputStream = new MemoryStream(byteIn);
                outputStream = new MemoryStream();

                outputStream.SetLength(byteIn.Length);

                #endregion Memory Stream initialization

                cryptoStream = new CryptoStream(outputStream, cryptoService.CreateEncryptor(), CryptoStreamMode.Write);

                // Reads from byteIn rather than bufferInput, so the BOM bytes are encrypted as the
                // first three plaintext bytes.
                while (rdlen < totalLen)
                {
                    length = inputStream.Read(bIn, CSecureConstants.ZERO, CSecureConstants.READ_SIZE);
                    cryptoStream.Write(bIn, CSecureConstants.ZERO, length);

                    rdlen = rdlen + length;
                }

                // Encrypt
                cryptoStream.FlushFinalBlock();

                //write entire outputStream into bufferOutput
                bufferOutput = outputStream.ToArray();
            }
            catch (CSecureException)
            {
                throw;
            }
            catch (Exception generalException)
            {
                if (CSecureException.CheckErrorIDExsists(generalException) == false)
                {
                    generalException.Source = ((uint)CSecureExceptionHRESULT.FAIL_TO_ENCRYPT).ToString() + CSecureConstants.PIPE + generalException.Source;
                }

                CSecureException.Rethrow(generalException);
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                }

                if (outputStream != null)
                {
                    outputStream.Close();
                }
            }
        }


        /// <summary>
        /// dispose method to release unmanaged resources
        /// </summary>

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes each member that is still set and then clears it, so calling Dispose again does
        /// nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.fileIn != null)
                {
                    fileIn.Dispose();
                    this.fileIn = null;
                }

                if (this.fileOut != null)
                {
                    fileOut.Dispose();
                    this.fileOut = null;
                }

                if (this.bufferIn != null)
                {
                    bufferIn.Dispose();
                    this.bufferIn = null;
                }

                if (this.bufferOut != null)
                {
                    bufferOut.Dispose();
                    this.bufferOut = null;
                }

                if (this.cryptoStream != null)
                {
                    cryptoStream.Dispose();
                    this.cryptoStream = null;
                }
            }
        }
    }
}
