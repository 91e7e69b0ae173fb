//This class is to decode a file.

using System;
using System.IO;
using System.Security.Cryptography;

#region COMMENTS

/***********************************************************************
 * Description:
 * This code define the methods ant its helpers that conatin all the business logic
 * for the Files Drectory Encryption Decryption Solution.
 * 
 * Text conventions used for variables , methods and class names
 * .cs -> C Sharp
 * fileToEncrypt     --> Local , Member Variables. (Camel convention with long meaningful names)
 * encBinData        --> Local Variable (encrypted binary data). Camel convention.
 * CEncode           --> Class Camel convention with prefix C added.
 ***********************************************************************/

#endregion COMMENTS

namespace Pritatro.Common.Communication.TetraSecurity
{
    /// <summary>
    /// Decrypts a TripleDES byte array into the caller's output array. The streams of the last call
    /// are held in fields until Dispose.
    /// </summary>
    public class CDecode : IDisposable
    {
        private FileStream fileIn = null, fileOut = null;
        private MemoryStream bufferIn = null, bufferOut = null;
        private CryptoStream cryptoStream = null;

        /// <summary>
        /// Chunk buffer of READ_SIZE bytes, reused by every call, so one instance must not decrypt
        /// on two threads at once.
        /// </summary>
        private byte[] bIn;

        private long rdlen, totalLength;
        private int length;

        //Constructor for the CDecode class
        public CDecode()
        {
            try
            {
                //Create a new buffer of size 1024 bytes
                this.bIn = new byte[CSecureConstants.READ_SIZE];
                this.rdlen = 0;
            }
            catch
            {
                CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_MEMORY_ALLOCATION_ERROR,
                    CSecureConstants.SECURE, this.GetType().ToString() + ", CDecode",
                    System.Environment.StackTrace);
                throw se;
            }
        }

        private static int ReadAllBytesFromStream(Stream stream, int length, out byte[] buffer)
        {
            buffer = new byte[length];
            int initPos = 0;
            int addPos = 0;
            while (true)
            {
                int readLen = stream.Read(buffer, initPos, 100);
                if (readLen == 0)
                {
                    addPos = initPos;
                    break;
                }

                initPos += readLen;
                addPos += readLen;
                if (addPos + 100 >= length)
                {
                    byte[] tmpBuffer = new byte[length];
                    Array.Copy(buffer, tmpBuffer, length);
                    buffer = new byte[length * 2];
                    Array.Copy(tmpBuffer, buffer, length);

                    length = length * 2;
                }
            }

            return addPos;
        }

        //This method decrypts the input file and saves the results in the output file.
        public void DecryptFile_Old(byte[] byteInput, ref byte[] byteOutput, TripleDESCryptoServiceProvider cryptoService, byte[] key, byte[] IV)
        {
            try
            {
                // byteOutput may be null; it is replaced with an empty array.
                if (byteInput == null || cryptoService == null || key == null || IV == null)
                {
                    //Throw CSecureException - Bad Arguments
                    CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS,
                        CSecureConstants.SECURE, this.GetType().ToString() + ", DecryptFile",
                        System.Environment.StackTrace);
                    throw se;
                }
                if (byteOutput == null)
                {
                    byteOutput = new byte[0];
                }

                // The counters are reset so the same instance can decrypt again.
                this.rdlen = this.length = 0;

                // Key and IV are set on the caller's provider, so every transform it creates later
                // uses them too.
                cryptoService.Key = key;
                cryptoService.IV = IV;

                totalLength = byteInput.Length;
                // These streams are kept in fields and released by Dispose, not at the end of this
                // call.
                this.bufferIn = new MemoryStream(byteInput);
                this.bufferOut = new MemoryStream();
                ////allocate memory, if memory not enough, automatically grow.

                /*Get all the data to be written*/
                this.cryptoStream = new CryptoStream(this.bufferOut, cryptoService.CreateDecryptor(), CryptoStreamMode.Write);

                //Loop until all the data is read from the file, and write each
                //buffer to the cryptoStream.

                while (this.rdlen < totalLength)
                {
                    // Each pass moves at most READ_SIZE bytes. rdlen grows by the bytes read until
                    // all of byteInput has been written.
                    this.length = this.bufferIn.Read(this.bIn, 0, CSecureConstants.READ_SIZE); /*from input byteArray to internal buffer*/
                    this.cryptoStream.Write(this.bIn, 0, this.length);/*from internal buffer to the output stream*/
                    this.rdlen = this.rdlen + this.length;
                }

                // This decrypts the last block and removes the padding. A wrong key or bad padding
                // throws here, and that exception reaches the general catch below.
                this.cryptoStream.FlushFinalBlock();
                // byteInput now holds the plaintext. The caller's input array is untouched because
                // the parameter is not by ref.
                byteInput = this.bufferOut.ToArray(); //Convert MemoryStream to a byte array

                // The first byte selects which byte-order mark is removed. Any byte that starts no
                // mark keeps the plaintext whole.
                switch (byteInput[0]) /*inserted for Unicode check since Encrypt Algo. supports only ANSI characters*/
                {
                    case CSecureConstants.UTF8_BOM1: /*UTF-8 type*/
                        if (byteInput[1] == CSecureConstants.UTF8_BOM2 && byteInput[2] == CSecureConstants.UTF8_BOM3)
                        {
                            //skip the 3 byte signature header for UTF-8 and return decrypted plaintext array
                            if (byteOutput.Length != byteInput.Length - CSecureConstants.UTF8_BOM_SIZE)
                            {
                                // Array.Resize allocates a new array, so byteOutput then no longer
                                // refers to the array the caller passed in.
                                Array.Resize(ref byteOutput, byteInput.Length - CSecureConstants.UTF8_BOM_SIZE);
                            }
                            Array.Copy(byteInput, CSecureConstants.UTF8_BOM_SIZE, byteOutput, 0, byteInput.Length - CSecureConstants.UTF8_BOM_SIZE);
                        }
                        else
                        {
                            // A first byte that starts a mark without the rest of it is reported
                            // as a bad file, not treated as plain text.
                            CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_FILE,
                            CSecureConstants.SECURE, this.GetType().ToString() + ", DecryptFile",
                            System.Environment.StackTrace);
                            throw se;
                        }
                        break;

                    case CSecureConstants.UTF16_LE_BOM1: /*Little Endian Unicode type*/
                        if (byteInput[1] == CSecureConstants.UTF16_LE_BOM2)
                        {
                            // Unlike the UTF-8 case, a new array is always allocated here.
                            byteOutput = new byte[byteInput.Length - CSecureConstants.UTF16_BOM_SIZE];
                            Array.Copy(byteInput, CSecureConstants.UTF16_BOM_SIZE, byteOutput, 0, byteInput.Length - CSecureConstants.UTF16_BOM_SIZE);
                        }
                        else
                        {
                            CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_FILE,
                            CSecureConstants.SECURE, this.GetType().ToString() + ", DecryptFile",
                            System.Environment.StackTrace);
                            throw se;
                        }
                        break;

                    case CSecureConstants.UTF16_BE_BOM1: /*Big Endian Unicode type*/
                        if (byteInput[1] == CSecureConstants.UTF16_BE_BOM2)
                        {
                            byteOutput = new byte[byteInput.Length - CSecureConstants.UTF16_BOM_SIZE];
                            Array.Copy(byteInput, CSecureConstants.UTF16_BOM_SIZE, byteOutput, 0, byteInput.Length - CSecureConstants.UTF16_BOM_SIZE);
                        }
                        else
                        {
                            CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_FILE,
                            CSecureConstants.SECURE, this.GetType().ToString() + ", DecryptFile",
                            System.Environment.StackTrace);
                            throw se;
                        }
                        break;

                    default: /*ASCII type*/
                        // Plaintext with no recognised mark is returned byte for byte.
                        byteOutput = new byte[byteInput.Length];
                        Array.Copy(byteInput, 0, byteOutput, 0, byteInput.Length); //Since ANSI, no BOM header

                        break;
                }
            }
            catch (CSecureException)
            {
                // A CSecureException passes through unchanged; only other exceptions are tagged
                // before the rethrow.
                throw;
            }
            catch (Exception e)
            {
                //This is a local function for re-throwing an exception, if it is not a CSecureException.
                //Additional if it is a CSecureException, has the source member filled in already.

                if (!CSecureException.CheckErrorIDExsists(e))
                {
                    // Prefixes Source with the decryption error code and the PIPE separator,
                    // unless CheckErrorIDExsists reports an id already.
                    e.Source = ((uint)CSecureExceptionHRESULT.CSECURE_DECRYPTION_ERROR).ToString() + CSecureConstants.PIPE + e.Source;
                }

                CSecureException.Rethrow(e);
            }
        }

        //This method decrypts the input file and saves the results in the output file.
        public void DecryptFile(byte[] byteInput, ref byte[] byteOutput, TripleDESCryptoServiceProvider cryptoService, byte[] key, byte[] IV)
        {
            try
            {
                if (byteInput == null || cryptoService == null || key == null || IV == null)
                {
                    //Throw CSecureException - Bad Arguments
                    CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS,
                        CSecureConstants.SECURE, this.GetType().ToString() + ", DecryptFile",
                        System.Environment.StackTrace);
                    throw se;
                }
                // Same steps as DecryptFile_Old, but the plaintext is returned whole, with no
                // byte-order-mark check.
                this.rdlen = this.length = 0;

                cryptoService.Key = key;
                cryptoService.IV = IV;

                totalLength = byteInput.Length;
                this.bufferIn = new MemoryStream(byteInput);
                this.bufferOut = new MemoryStream();
                ////allocate memory, if memory not enough, automatically grow.

                /*Get all the data to be written*/
                this.cryptoStream = new CryptoStream(this.bufferOut, cryptoService.CreateDecryptor(), CryptoStreamMode.Write);

                //Loop until all the data is read from the file, and write each
                //buffer to the cryptoStream.

                while (this.rdlen < totalLength)
                {
                    this.length = this.bufferIn.Read(this.bIn, 0, CSecureConstants.READ_SIZE); /*from input byteArray to internal buffer*/
                    this.cryptoStream.Write(this.bIn, 0, this.length);/*from internal buffer to the output stream*/
                    this.rdlen = this.rdlen + this.length;
                }

                this.cryptoStream.FlushFinalBlock();
                byteInput = this.bufferOut.ToArray(); //Convert MemoryStream to a byte array

                // A null output is allowed here, and the check is made only after decryption.
                if (byteOutput == null)
                {
                    byteOutput = new byte[0];
                }
                // A caller array of the right length is filled in place, so the same reference
                // comes back.
                if (byteOutput.Length != byteInput.Length)
                {
                    Array.Resize(ref byteOutput, byteInput.Length);
                }
                // A null output becomes an empty array, which Array.Resize then grows to the
                // plaintext length.
                Array.Copy(byteInput, 0, byteOutput, 0, byteInput.Length);
            }
            catch (CSecureException)
            {
                throw;
            }
            catch (Exception e)
            {
                //This is a local function for re-throwing an exception, if it is not a CSecureException.
                //Additional if it is a CSecureException, has the source member filled in already.

                if (!CSecureException.CheckErrorIDExsists(e))
                {
                    e.Source = ((uint)CSecureExceptionHRESULT.CSECURE_DECRYPTION_ERROR).ToString() + CSecureConstants.PIPE + e.Source;
                }

                CSecureException.Rethrow(e);
            }
        }

        #region IDisposable Members

        // This method cleans up the unmanaged resources if Dispose()
        // is called by the user.
        // This method is called by the IDisposable interface.
        public void Dispose()
        {
            Dispose(true);
#pragma warning disable 1591
            GC.SuppressFinalize(this);
#pragma warning restore 1591
        }

        //Release all the used unmanaged resources
        //This method is called by the IDisposable interface.
        protected virtual void Dispose(bool disposing)
        {
            // Only the stored streams are released, and only when disposing is true.
            if (disposing)
            {
                if (this.fileIn != null)
                {
                    this.fileIn.Dispose();
                    this.fileIn = null;
                }
                if (this.fileOut != null)
                {
                    this.fileOut.Dispose();
                    this.fileOut = null;
                }
                if (this.bufferIn != null)
                {
                    this.bufferIn.Dispose();
                    this.bufferIn = null;
                }
                if (this.bufferOut != null)
                {
                    this.bufferOut.Dispose();
                    this.bufferOut = null;
                }
                if (this.cryptoStream != null)
                {
                    this.cryptoStream.Dispose();
                    this.cryptoStream = null;
                }
            }
        }

        #endregion IDisposable Members
    }
}
