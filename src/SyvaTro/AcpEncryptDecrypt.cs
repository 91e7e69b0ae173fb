/*
 * Encrypts and decrypts whole byte arrays in memory, producing the encrypted AcpEncryptionHeader
 * followed by the ciphertext of a random salt and the input. Because the key is derived through
 * AcpEncryptionHeader rather than AcpCryptoHeader, these arrays and the output of the stream and
 * XML classes are not interchangeable.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SyvaTro
{
    /// <summary>
    /// This Encyrpts and Decryps passwords.
    /// </summary>
    public class AcpEncryptDecrypt : AcpCryptoBase, IAcpEncryptDecrypt
    {
        /// <summary>
        /// Encrypts the input data buffer.
        /// </summary>
        /// <param name="plainData"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] plainData)
        {
            if (plainData == null)
            {
                throw new ArgumentNullException("Input data is a null reference.");
            }
            
            MemoryStream ms = new MemoryStream();

            // Write Header.
            AcpEncryptionHeader header = new AcpEncryptionHeader();
            ms.Write(header.Data, 0, header.Data.Length);

            SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) header.Key;
            ICryptoTransform encryptor = symAlgo.CreateEncryptor();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            // Write a randomly generated salt.
            byte[] salt = AcpRNGenerator.GenerateSalt(7, AcpCryptoDefs.ACP_MAX_SALT_LEN);

            cs.Write(salt, 0, salt.Length);
            cs.Write(plainData, 0, plainData.Length);
            // FlushFinalBlock must come before ToArray so that the last padded block is included
            // in the result.
            cs.FlushFinalBlock();

            byte[] encryptedData = ms.ToArray();
            ms.Close();
            cs.Close();
            return encryptedData;
        }

        /// <summary>
        /// Decrypts the Data.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] encryptedData)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException("Input data is a null reference.");
            }
            
            int encBytesLen = 0;
            byte[] plainData = null;
            // The plaintext is shorter than the whole input, which also holds the header, salt and
            // padding, so a buffer of the input's length can hold it; the result is then trimmed
            // to the count returned by Read.
            byte[] tempData = new byte[encryptedData.Length];
            try
            {
                MemoryStream ms = new MemoryStream(encryptedData);
                byte[] header = ExtractHeader(ms);
                AcpEncryptionHeader cryptoHeader = new AcpEncryptionHeader(header);
                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) cryptoHeader.Key;
		        ICryptoTransform decryptor = symAlgo.CreateDecryptor();
	            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                // Reading the salt first leaves the CryptoStream at the start of the original
                // data.
                ExtractSalt(cs);
                encBytesLen = cs.Read(tempData, 0, tempData.Length);
                cs.Close();
                ms.Close();
                plainData = new byte[encBytesLen];
                Array.Copy(tempData, 0, plainData, 0, plainData.Length);
            }
            catch(Exception ex)
            {
                // Errors, including those from a wrong key or corrupted padding, reach the caller
                // as a plain Exception carrying only the message.
                throw new Exception("AcpEncryptDecrypt.Decrypt - Exception: " + ex.Message);
            }
            return plainData;
        }
    }
}
