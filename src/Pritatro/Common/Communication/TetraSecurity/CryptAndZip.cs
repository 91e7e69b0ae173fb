/*
 * Turns files or byte arrays into an optionally gzip-compressed, block-encrypted form and back
 * again. On the way out, CompressMixFile compresses if asked, then MixFile<T> writes a 64-byte
 * header holding the plain length, cuts the data into 524288-byte plain blocks and encrypts each
 * block separately through CEncodeDecode. UnmixDecompressFile reverses this, and UnmixFile<T>
 * falls back to decrypting the whole input in one call when the first block does not fit that
 * layout. The file variants write to a numbered temporary name beside the target and then move it
 * onto the target. EncryptData and DecryptData are separate one-shot Triple DES helpers over whole
 * arrays.
 */
namespace Pritatro.Common.Communication.TetraSecurity
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Security.Cryptography;

    public static class CryptAndZip
    {
        /// <summary>
        /// Plain bytes encrypted per block; the first block gives HeaderBytesLen of them to the
        /// header. An encrypted full block is taken to be CryptMoreThanPlainSize bytes longer, and
        /// IsNewCryptFormat relies on this when it predicts the encrypted length.
        /// </summary>
        private const int PlainTextBlockSize = 1024 * 512;
        private const int CryptMoreThanPlainSize = 8;
        private const int CryptTextBlockSize = CryptMoreThanPlainSize + PlainTextBlockSize;
        private const string TmpFileName = ".tmp";

        public static byte[] S19EncryptionHeader = Encoding.ASCII.GetBytes("RecordHeader");//12 bytes length

        /// <summary>
        /// The first plain block starts with this header. Its first FileLengthBytesLen bytes hold
        /// the plain length and the rest stay zero.
        /// </summary>
        private const int HeaderBytesLen = 64;
        private const int FileLengthBytesLen = 4;

        /// <summary>
        /// With compressed false, the input array itself is encrypted. bufferOut is set only when
        /// MixFile succeeds.
        /// </summary>
        public static bool CompressMixFile(byte[] bufferIn, ref byte[] bufferOut, bool compressed, byte[] key, byte[] IV)
        {
            byte[] compressBuf = new byte[0];
            if (compressed)
            {
                CompressFile(bufferIn, ref compressBuf);
            }
            else
            {
                compressBuf = bufferIn;
            }
            return MixFile(compressBuf, ref bufferOut, key, IV);
        }

        /// <summary>
        /// Compresses to a temporary name, then encrypts that into targetFile. The compressed
        /// temporary already exists when MixFile runs, so MixFile's own GetTMPFileName call moves
        /// to the next number and the two temporaries do not clash. The temporary is deleted
        /// afterwards, except when it is sourceFile itself.
        /// </summary>
        public static bool CompressMixFile(string sourceFile, string targetFile, bool compressed, byte[] key, byte[] IV)
        {
            string tmpFileName = GetTMPFileName(targetFile);
            if (compressed)
            {
                CompressFile(sourceFile, tmpFileName);
            }
            else
            {
                tmpFileName = sourceFile;
            }

            bool ret = MixFile(tmpFileName, targetFile, key, IV);
            if (!tmpFileName.Equals(sourceFile)) /*non compress, don't delete sourceFile*/
            {
                SafeDeleteFile(tmpFileName);
            }
            return ret;
        }

        /// <summary>
        /// Decrypts first, then gunzips if compressed is set. When UnMixFile returns false,
        /// bufferOut keeps its incoming value.
        /// </summary>
        public static void UnmixDecompressFile(byte[] bufferIn, ref byte[] bufferOut, bool compressed, byte[] key, byte[] IV)
        {
            byte[] unMixBuf = new byte[0];
            if (UnMixFile(bufferIn, ref unMixBuf, key, IV))
            {
                if (compressed)
                {
                    DecompressFile(unMixBuf, ref bufferOut);
                }
                else
                {
                    bufferOut = unMixBuf;
                }
            }
        }

        /// <summary>
        /// Decrypts sourceFile into a temporary, then either decompresses it into targetFile or
        /// moves it there. The final SafeDeleteFile removes the temporary left behind in the
        /// compressed case; in the plain case it has already been moved.
        /// </summary>
        public static void UnmixDecompressFile(string sourceFile, string targetFile, bool compressed, byte[] key, byte[] IV)
        {
            string tmpFileName = GetTMPFileName(targetFile);
            if (UnmixFile(sourceFile, tmpFileName, key, IV))
            {
                if (compressed)
                {
                    DecompressFile(tmpFileName, targetFile);
                }
                else
                {
                    RemoveFile(tmpFileName, targetFile);
                }
            }
            SafeDeleteFile(tmpFileName);
        }



        private static void CompressFile(byte[] bufferIn, ref byte[] bufferOut)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so that ms stays open after the GZipStream is disposed and can
                // still be seeked.
                using (GZipStream gzipStream = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gzipStream.Write(bufferIn, 0, bufferIn.Length);
                    /*need to close and flush the gzipStream before call ToArray()*/
                }
                ms.Seek(0, SeekOrigin.Begin);
                bufferOut = ms.ToArray();
            }
        }

        private static void DecompressFile(byte[] bufferIn, ref byte[] bufferOut)
        {
            using (MemoryStream msIn = new MemoryStream(bufferIn))
            {
                using (GZipStream unzipStream = new GZipStream(msIn, CompressionMode.Decompress, true))
                {
                    byte[] buffer = null;

                    // The output size is unknown, so the buffer starts at ten times the compressed
                    // length and DecompressFromStream doubles it as needed. Only the readLength
                    // bytes actually produced are copied out.
                    int readLength = DecompressFromStream(unzipStream, (int)msIn.Length * 10, out buffer);

                    bufferOut = new byte[readLength];
                    Array.Copy(buffer, bufferOut, readLength);
                }
            }
        }

        private static void CompressFile(string sourceFile, string destFile)
        {
            CompressDecompressFile(sourceFile, destFile, CompressionMode.Compress);
        }

        private static void DecompressFile(string sourceFile, string destFile)
        {
            CompressDecompressFile(sourceFile, destFile, CompressionMode.Decompress);
        }

        /// <summary>
        /// Encrypts into a temporary beside targetFile and moves it onto targetFile only after both
        /// streams are closed. If encryption throws, targetFile is left untouched.
        /// </summary>
        private static bool MixFile(string sourceFile, string targetFile, byte[] key, byte[] IV)
        {
            bool ret = false;
            string tmpFileName = GetTMPFileName(targetFile);
            using (FileStream fsPlain = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (FileStream fsCrypt = new FileStream(tmpFileName, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    ret = MixFile<FileStream>(fsPlain, fsCrypt, key, IV);
                }
            }
            RemoveFile(tmpFileName, targetFile);
            return ret;
        }
        private static bool UnmixFile(string sourceFile, string targetFile, byte[] key, byte[] IV)
        {
            bool ret = false;
            string tmpFileName = GetTMPFileName(targetFile);
            using (FileStream fsCrypt = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (FileStream fsPlain = new FileStream(tmpFileName, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    ret = UnmixFile<FileStream>(fsCrypt, fsPlain, key, IV);
                }
            }
            RemoveFile(tmpFileName, targetFile);
            return ret;
        }

        /// <summary>
        /// bufferOut is replaced only when the generic MixFile succeeds, which fails only if the
        /// arguments are not Streams.
        /// </summary>
        private static bool MixFile(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV)
        {
            bool ret = false;
            using (MemoryStream msPlain = new MemoryStream(bufferIn))
            {
                using (MemoryStream msCrypt = new MemoryStream())
                {
                    ret = MixFile<MemoryStream>(msPlain, msCrypt, key, IV);
                    if (ret)
                    {
                        bufferOut = msCrypt.ToArray();
                    }
                }
            }

            return ret;
        }

        private static bool UnMixFile(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV)
        {
            bool ret = false;

            using (MemoryStream msCrypt = new MemoryStream(bufferIn))
            {
                using (MemoryStream msPlain = new MemoryStream())
                {
                    ret = UnmixFile<MemoryStream>(msCrypt, msPlain, key, IV);
                    if (ret)
                    {
                        bufferOut = msPlain.ToArray();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Encrypts one block through a new CEncodeDecode, after copying the data into a fresh
        /// array of the same length. The length EncryptFile gives bufferOut decides how many bytes
        /// MixFile&lt;T&gt; writes. Returns true, and failures surface as exceptions.
        /// </summary>
        private static bool MixBlock(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV)
        {
            using (MemoryStream myStream = new MemoryStream(bufferIn))
            {
                using (CEncodeDecode encodeObj = new CEncodeDecode())//Encrypt it using the key and the IV
                {
                    //now encrypt the file.
                    byte[] byteInput = new byte[myStream.Length];
                    myStream.Seek(0, SeekOrigin.Begin);
                    myStream.Read(byteInput, 0, byteInput.Length);
                    encodeObj.EncryptFile(byteInput, ref bufferOut, key, IV);
                }
            }
            return true;
        }

        private static void UnmixBlock(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV)
        {
            using (CEncodeDecode decrypt = new CEncodeDecode())
            {
                //Now open a file for decrypting and call the decryptFile method.
                decrypt.DecryptFile(bufferIn, ref bufferOut, key, IV);
            }
        }

        /// <summary>
        /// Differs from UnmixBlock only in calling DecryptFile_Old, which is used for input that
        /// failed the block-format check.
        /// </summary>
        private static void UnmixBlock_Old(byte[] bufferIn, ref byte[] bufferOut, byte[] key, byte[] IV)
        {
            using (CEncodeDecode decrypt = new CEncodeDecode())
            {
                //Now open a file for decrypting and call the decryptFile method.
                decrypt.DecryptFile_Old(bufferIn, ref bufferOut, key, IV);
            }
        }

        /// <summary>
        /// Reads the whole source with a single Read and transforms it in memory. The result goes
        /// to a temporary beside destFile, which is then moved onto destFile.
        /// </summary>
        private static void CompressDecompressFile(string sourceFile, string destFile, CompressionMode mode)
        {
            string tmpFileName = GetTMPFileName(destFile);
            using (FileStream sourcefileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] bInput = new byte[sourcefileStream.Length];
                byte[] bOutput = new byte[0];
                sourcefileStream.Read(bInput, 0, bInput.Length);
                switch (mode)
                {
                    case CompressionMode.Compress:
                        CompressFile(bInput, ref bOutput);
                        break;
                    case CompressionMode.Decompress:
                        DecompressFile(bInput, ref bOutput);
                        break;
                }

                using (FileStream destFileStream = new FileStream(tmpFileName, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    destFileStream.Write(bOutput, 0, bOutput.Length);
                }
            }

            RemoveFile(tmpFileName, destFile);
        }

        //inputStream format:  tetra binary file length + tetra binary file + same length crypt
        //mix the data in inputStream with PlainTextBlockSize, and CryptTextBlockSize for tmpBuffer space,
        //then write them into outputStream fragment by fragment.
        private static bool MixFile<T>(T plainStream, T cryptStream, byte[] key, byte[] IV)
        {
            // Works on any T that is a Stream and returns false otherwise.
            Stream tmpPlainStream = plainStream as Stream;
            Stream tmpCryptStream = cryptStream as Stream;
            if (tmpPlainStream == null || tmpCryptStream == null)
            {
                return false;
            }

            // Counts plain bytes consumed, header included, and the loop stops once this reaches
            // the plain length plus HeaderBytesLen. For example, a 100-byte input gives one block
            // of 164 bytes. A 524288-byte input gives a full first block, with 524224 data bytes
            // after the header, then a second block holding the last 64 bytes. An empty input
            // still yields one header-only block.
            int currCryptedLength = 0;
            byte[] plainTextBlock = new byte[PlainTextBlockSize];
            byte[] cryptTextBlock = new byte[CryptTextBlockSize];
            bool isFirstTime = true;

            int iReadLen = 0;
            while (currCryptedLength < tmpPlainStream.Length + HeaderBytesLen)
            {
                // The first 4 of the 8 bytes BitConverter gives for the long length are stored,
                // and IsNewCryptFormat reads them back as an Int32. The other header bytes stay
                // zero because the array is new.
                if (isFirstTime)
                {
                    //insert file length
                    Array.Copy(BitConverter.GetBytes(tmpPlainStream.Length), plainTextBlock, FileLengthBytesLen);

                    // Data starts after the header, so the first block holds at most
                    // PlainTextBlockSize minus 64 data bytes. Adding HeaderBytesLen makes iReadLen
                    // the whole block length to encrypt.
                    iReadLen = tmpPlainStream.Read(plainTextBlock, HeaderBytesLen, plainTextBlock.Length - HeaderBytesLen);
                    iReadLen += HeaderBytesLen;

                    isFirstTime = false;
                }
                else
                {
                    iReadLen = tmpPlainStream.Read(plainTextBlock, 0, plainTextBlock.Length);
                }
                // A short read, normally the last one, shrinks the block so only real bytes are
                // encrypted. The array keeps that size for any later pass.
                if (iReadLen != plainTextBlock.Length)
                {
                    Array.Resize(ref plainTextBlock, iReadLen);
                }
                MixBlock(plainTextBlock, ref cryptTextBlock, key, IV);
                // Blocks are written back to back with no separators. The reader relies on each
                // full block being CryptTextBlockSize bytes.
                tmpCryptStream.Write(cryptTextBlock, 0, cryptTextBlock.Length);

                currCryptedLength += iReadLen;
            }

            return true;
        }

        private static bool UnmixFile<T>(T cryptStream, T plainStream, byte[] key, byte[] IV)
        {
            Stream tmpCryptStream = cryptStream as Stream;
            Stream tmpPlainStream = plainStream as Stream;

            if (tmpPlainStream == null || tmpCryptStream == null)
            {
                return false;
            }

            int currPlainLength = 0;
            byte[] cryptTextBlock = new byte[CryptTextBlockSize];
            byte[] plainTextBlock = new byte[CryptTextBlockSize];

            // The first encrypted block, or less if the input is shorter, is decrypted by
            // IsNewCryptFormat to decide which layout the data uses.
            int readLen = tmpCryptStream.Read(cryptTextBlock, 0, cryptTextBlock.Length);
            if (CryptTextBlockSize != readLen)
            {
                Array.Resize(ref cryptTextBlock, readLen);
            }

            int nFilePlainLength = 0;
            //auto detect which format of contents
            //if old format is used, then calling UnmixBlock_Old to Decrypt
            bool isNewCryptFormat = IsNewCryptFormat((int)tmpCryptStream.Length, cryptTextBlock, key, IV, ref plainTextBlock, ref currPlainLength, ref nFilePlainLength);

            // In the block format the stored length decides how many plain bytes to emit, and the
            // header is skipped. For a 100-byte file, only 100 bytes come from the first block and
            // the loop below does not run.
            int leftPlainLength = nFilePlainLength;
            if (isNewCryptFormat)
            {
                readLen = 0;
                int writeLength = Math.Min(PlainTextBlockSize - HeaderBytesLen, leftPlainLength);
                leftPlainLength -= writeLength;
                //remove the file-length info
                tmpPlainStream.Write(plainTextBlock, HeaderBytesLen, writeLength);

                // Each further encrypted block is CryptTextBlockSize bytes, except possibly a
                // shorter last one, and yields up to PlainTextBlockSize plain bytes.
                // leftPlainLength caps the final write at the recorded length.
                while (leftPlainLength > 0)
                {
                    readLen = tmpCryptStream.Read(cryptTextBlock, 0, cryptTextBlock.Length);
                    if (CryptTextBlockSize != readLen)
                    {
                        Array.Resize(ref cryptTextBlock, readLen);
                    }
                    UnmixBlock(cryptTextBlock, ref plainTextBlock, key, IV);

                    writeLength = Math.Min(PlainTextBlockSize, leftPlainLength);
                    leftPlainLength -= writeLength;
                    tmpPlainStream.Write(plainTextBlock, 0, writeLength);
                }
            }

            if (!isNewCryptFormat)
            {
                // Input that failed the check, including input whose first block did not decrypt,
                // is decrypted as one piece from the start. Both streams are rewound first, and a
                // short Read raises an exception.
                tmpCryptStream.Seek(0, SeekOrigin.Begin);
                tmpPlainStream.Seek(0, SeekOrigin.Begin);
                cryptTextBlock = new byte[tmpCryptStream.Length];
                if (cryptTextBlock.Length != tmpCryptStream.Read(cryptTextBlock, 0, cryptTextBlock.Length))
                {
                    throw new Exception("Error happened when read file!");
                }

                plainTextBlock = new byte[0];
                UnmixBlock_Old(cryptTextBlock, ref plainTextBlock, key, IV);
                tmpPlainStream.Write(plainTextBlock, 0, plainTextBlock.Length);
            }

            return true;
        }

        private static string GetTMPFileName(string refName)
        {
            string tmpName = string.Empty;

            int pos = 0;//for multi Thead 
            while (true)
            {
                // Appends a counter, .tmp and the extension, and raises the counter until no such
                // file exists. For example, out.bin gives out.bin0.tmp.bin, then out.bin1.tmp.bin
                // if that name is taken. The file is not created here.
                tmpName = refName + pos + TmpFileName + Path.GetExtension(refName);
                if (!File.Exists(tmpName))
                {
                    break;
                }
                pos = pos + 1;
            }

            return tmpName;
        }

        //if the FileLength-filed and cryptedLength are match, then think it 's a new format 
        private static bool IsNewCryptFormat(int fileLength, byte[] firstBuffer, byte[] key, byte[] IV,
            ref byte[] firstBlockBuffer, ref int readBytesLength, ref int nFilePlainLength)
        {
            // Returns false if the first block fails to decrypt. Otherwise it reads the stored
            // plain length L and accepts the block format only when the encrypted length lies
            // between L + 64 + 8 per full plain block and 8 bytes more than that. For example, L =
            // 100 gives (164 / 524288) * 8 = 0, so the input must be 164 to 172 bytes long.
            try
            {
                UnmixBlock(firstBuffer, ref firstBlockBuffer, key, IV);
            }
            catch
            {
                return false;
            }
            //the first file length info
            byte[] fileLenInfo = new byte[FileLengthBytesLen];
            
            Array.Copy(firstBlockBuffer, fileLenInfo, FileLengthBytesLen);
         

            int filePlainLength = BitConverter.ToInt32(fileLenInfo, 0);

            // These outputs are set even when the check fails, but the caller uses them only for
            // the block format.
            readBytesLength = firstBuffer.Length;
            nFilePlainLength = filePlainLength;

            int checkCryptedLength = (filePlainLength + HeaderBytesLen) / PlainTextBlockSize * CryptMoreThanPlainSize;

            if (filePlainLength + HeaderBytesLen + checkCryptedLength <= fileLength &&
                        filePlainLength + HeaderBytesLen + checkCryptedLength + CryptMoreThanPlainSize >= fileLength)
            {
                return true;
            }

            return false;
        }

        private static void SafeDeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Replaces newFileName with oldFileName by deleting any existing target and then moving.
        /// Nothing happens when oldFileName does not exist.
        /// </summary>
        private static void RemoveFile(string oldFileName, string newFileName)
        {
            if (File.Exists(oldFileName))
            {
                if (File.Exists(newFileName))
                {
                    File.Delete(newFileName);
                }
                File.Move(oldFileName, newFileName);
                File.Delete(oldFileName);//for multithread application, may delete oldFileName unsuccessfully
            }
        }

        /// <summary>
        /// Reads in 100-byte steps into buffer at initPos, doubling the buffer and copying the old
        /// contents whenever fewer than 100 free bytes would remain. For example, with length 1000,
        /// after 900 bytes are read 900 + 100 &gt;= 1000, so the buffer grows to 2000. Returns the
        /// number of bytes read, which is usually less than the buffer size.
        /// </summary>
        private static int DecompressFromStream(Stream stream, int length, out byte[] buffer)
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
                    Array.Copy(tmpBuffer,buffer, length);

                    length = length * 2;
                }
            }

            return addPos;
        }
        #region internal functions
        /// <summary>
        /// Encrypts passed data within the function.
        /// </summary>
        /// <param name="data">Encrypts passed data within the function.</param>
        /// <param name="desKey">Encrypts passed data within the function.</param>
        /// <param name="desIV">Encrypts passed data within the function.</param>
        public static byte[] EncryptData(byte[] data, byte[] desKey, byte[] desIV)
        {
            // Encrypts the whole array in one Triple DES pass with a fresh provider and the given
            // key and IV. Null arguments raise CSecureException with CSECURE_BAD_ARGS. Other
            // failures are tagged with CSECURE_ENCRYPTION_ERROR, unless their Source already
            // carries an ID, and then wrapped by Rethrow.
            byte[] result = null;
            MemoryStream oMemoryStream = null;
            TripleDESCryptoServiceProvider DES = null;
            CryptoStream oCryptoStream = null;
            bool bCloseCrypto = false;
            try
            {
                if (data == null || desKey == null || desIV == null)
                {
                    //Throw CSecureException - Bad Arguments
                    CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS,
                        CSecureConstants.SECURE, "EncryptData",
                        System.Environment.StackTrace);
                    throw se;
                }

                // instatiate the memory stream;
                oMemoryStream = new MemoryStream();

                //instatiate the triple des
                DES = new TripleDESCryptoServiceProvider();

                // instatiate the crypto stream for writing this time
                oCryptoStream = new CryptoStream(oMemoryStream, DES.CreateEncryptor(desKey, desIV),
                    CryptoStreamMode.Write);

                // write the data to be encrypted into crypto stream
                oCryptoStream.Write(data, 0, data.Length);

                // close the crypto stream
                oCryptoStream.Close();

                // return the result from the memory stream.
                result = oMemoryStream.ToArray();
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
                    e.Source = ((uint)CSecureExceptionHRESULT.CSECURE_ENCRYPTION_ERROR).ToString() + CSecureConstants.PIPE + e.Source;
                }

                // Rethrow always throws, so the return below is reached only after ToArray has
                // filled result.
                CSecureException.Rethrow(e);
            }
            finally
            {
                if (DES != null)
                {
                    DES.Dispose();
                }
                if (oCryptoStream != null)
                {
                    if (bCloseCrypto == false)
                    {
                        oCryptoStream.Close();
                    }
                }
                if (oMemoryStream != null)
                {
                    oMemoryStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Decrypts passed data.
        /// </summary>
        /// <param name="data">Decrypts passed data.</param>
        /// <param name="desKey">Decrypts passed data.</param>
        /// <param name="desIV">Decrypts passed data.</param>
        public static byte[] DecryptData(byte[] data, byte[] desKey, byte[] desIV)
        {
            // Mirrors EncryptData, using CreateDecryptor and CSECURE_DECRYPTION_ERROR. Closing the
            // crypto stream flushes the final block and checks its padding, so a padding error
            // from a wrong key or corrupt data surfaces at that Close.
            byte[] result = null;
            MemoryStream oMemoryStream = null;
            TripleDESCryptoServiceProvider DES = null;
            CryptoStream oCryptoStream = null;
            bool bCloseCrypto = false;

            try
            {
                if (data == null || desKey == null || desIV == null)
                {
                    //Throw CSecureException - Bad Arguments
                    CSecureException se = new CSecureException((uint)CSecureExceptionHRESULT.CSECURE_BAD_ARGS,
                        CSecureConstants.SECURE, "DecryptData",
                        System.Environment.StackTrace);
                    throw se;
                }

                // instatiate the memory stream;
                oMemoryStream = new MemoryStream();

                //instatiate the triple des
                DES = new TripleDESCryptoServiceProvider();

                // instatiate the crypto stream for writing this time
                oCryptoStream = new CryptoStream(oMemoryStream, DES.CreateDecryptor(desKey, desIV), CryptoStreamMode.Write);

                // write the data to be decrypted into crypto stream
                oCryptoStream.Write(data, 0, data.Length);

                // close the crypto stream
                oCryptoStream.Close();

                // Set only after a successful Close, so the finally block closes the crypto stream
                // itself only on the error path.
                bCloseCrypto = true;

                // return the result from the memory stream.
                result = oMemoryStream.ToArray();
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
            finally
            {
                if (DES != null)
                {
                    DES.Dispose();
                }
                if (oCryptoStream != null)
                {
                    if (bCloseCrypto == false)
                    {
                        oCryptoStream.Close();
                    }
                }
                if (oMemoryStream != null)
                {
                    oMemoryStream.Close();
                }
            }
            return result;
        }
#endregion
    }
}
