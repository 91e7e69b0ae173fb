using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using AcpUtility;

namespace SyvaTro
{
    /// <summary>
    /// Base class for the encryption and decryption classes.
    /// </summary>
    public class AcpCryptoBase
    {
        // assembly level authorization checks
        static AcpCryptoBase()
        {
            // Runs once, before the first use of this type or any derived type. If the check
            // throws, the type cannot be used afterwards (TypeInitializationException).
            AssemblyValidator.IsCallerAuthorized();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AcpCryptoBase()
        {
        }

        /// <summary>
        /// This extracts the Header from the input data. The data to be decrypted. 
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        internal byte[] ExtractHeader(Stream stream)
        {
            // The stream must be seekable. This reads a 10-byte preamble and takes the header
            // length from the single byte at ACP_HDR_LEN_ADDR, so the length is at most 255. It
            // then rewinds and reads the whole header, preamble included, leaving the position
            // just past the header.
            int encHeaderLen = 0;
            byte[] encLenBuf;

            // Make sure that the input stream is Seekable. This will 
            //be so if the file resource is opened for Read Access
            if (stream.CanSeek)
            {
                // Read the leading bytes, the length of the stored Header is kept at a fixed address
                encLenBuf = new byte[10];
                stream.Read(encLenBuf, 0, encLenBuf.Length);
                encHeaderLen = encLenBuf[AcpCryptoDefs.ACP_HDR_LEN_ADDR];

                // Rewind the stream pointer to the earlier position
                stream.Seek(-(encLenBuf.Length), SeekOrigin.Current);
            }
            else
            {
                throw new Exception("Seek Operation is not supported for this stream");
            }

            byte[] encryptedData = new byte[encHeaderLen];
            stream.Read(encryptedData, 0, encryptedData.Length);

            return encryptedData;
        }

        /// <summary>
        /// Extracts the Salt
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        internal byte[] ExtractSalt(Stream stream)
        {
            // The first four bytes encode the salt's total length and are kept as the start of the
            // returned salt. Only saltLen - 4 more bytes are read, so no seeking is needed and a
            // CryptoStream works here.
            byte[] lenBuf = new byte[4];
            stream.Read(lenBuf, 0, lenBuf.Length);
            int saltLen = AcpRNGenerator.GetSaltLength(lenBuf);

            byte[] salt = new byte[saltLen];
            Array.Copy(lenBuf, salt, lenBuf.Length);
            stream.Read(salt, 4, salt.Length-4);
            return salt;
        }
    }
}
