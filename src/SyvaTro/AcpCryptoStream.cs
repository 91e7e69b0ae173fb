/*
 * Wraps a caller's stream so that data written through it is encrypted and data read through it is
 * decrypted. The format is the header bytes, followed by the ciphertext of a random salt and then
 * the payload. GetWriter writes the header in the clear and returns a CryptoStream that has
 * already taken the salt. GetReader needs a seekable stream positioned at a header; it rebuilds
 * the key from that header and consumes the salt, so the caller reads only payload. The instance
 * keeps one writer and one reader at a time, and the writer's final padded block reaches the
 * stream only on Dispose or FlushFinalBlock.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace SyvaTro
{
    /// <summary>
    /// Defines methods to construct CryptoStreams.
    /// </summary>
    public class AcpCryptoStream : AcpCryptoBase, IAcpCryptoStream, IDisposable
    {
        CryptoStream cryptWriter;
        CryptoStream cryptReader;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AcpCryptoStream()
        {
        }

        /// <summary>
        /// Gets a encryption stream ready for writing.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public Stream GetWriter(Stream stream)
        {
            // The null check sits outside the try so it keeps its ArgumentNullException type;
            // failures inside the try are rethrown as a plain Exception carrying only the message.
            if (stream == null)
            {
                throw new ArgumentNullException("Stream has a null reference.");
            }

            try
            {
                // Write Header.
                AcpCryptoHeader header = new AcpCryptoHeader();
                stream.Write(header.Data, 0, header.Data.Length);

                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) header.Key;
                ICryptoTransform encryptor = symAlgo.CreateEncryptor();
                // A second GetWriter call finishes the previous writer, and closing a CryptoStream
                // also closes the stream it wraps.
                if (cryptWriter != null)
                {
                    cryptWriter.FlushFinalBlock();
                    cryptWriter.Close();
                }
                cryptWriter = new CryptoStream(stream, encryptor, CryptoStreamMode.Write);

                // Write a randomly generated salt.
                byte[] salt = AcpRNGenerator.GenerateSalt(7, AcpCryptoDefs.ACP_MAX_SALT_LEN);
                // The salt goes through the encryptor ahead of any payload; GetReader's
                // ExtractSalt strips it using the length that GetSaltLength derives from its first
                // four bytes.
                cryptWriter.Write(salt, 0, salt.Length);
            }
            catch(Exception ex)
            {
                throw new Exception("AcpCryptoStream.GetWriter - Exception: " + ex.Message);
            }
            return cryptWriter;
        }
    
        /// <summary>
        /// Gets a Stream for Reading.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public Stream GetReader(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("Stream has a null reference.");
            }
            
            try
            {
                byte[] encryptedData = ExtractHeader(stream);
                AcpCryptoHeader header = new AcpCryptoHeader(encryptedData);
                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) header.Key;
                ICryptoTransform decryptor = symAlgo.CreateDecryptor();
                if(cryptReader != null)
                {
                    cryptReader.Close();
                }
                cryptReader = new CryptoStream(stream, decryptor, CryptoStreamMode.Read);
                // Consuming the salt here leaves the returned stream positioned at the start of
                // the payload.
                ExtractSalt(cryptReader);
            }
            catch (Exception ex)
            {
                throw new Exception("AcpCryptoStream.GetReader - Exception: " + ex.Message);
            }
            return cryptReader;
        }

        /// <summary>
        /// Dispose Impementation.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (cryptReader != null)
                {
                    cryptReader.Close();
                }
                if (cryptWriter != null)
                {
                    // FlushFinalBlock writes the last padded block before closing; any error while
                    // closing is ignored.
                    cryptWriter.FlushFinalBlock();
                    cryptWriter.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
