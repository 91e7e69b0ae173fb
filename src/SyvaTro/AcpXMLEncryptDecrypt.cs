/*
 * Encrypts XML from a file or an XmlDocument into an output file, and decrypts such a file or
 * stream back into an XmlDocument. The output has the same layout that AcpCryptoStream.GetWriter
 * writes: AcpCryptoHeader bytes in the clear, then the ciphertext of a random salt and the XML
 * bytes, so a file written by one class can be decrypted by the other. Decryption reads the header
 * with ExtractHeader, rebuilds the key through the header's Key, skips the salt and loads the rest
 * directly from the CryptoStream. Every failure is rethrown as a plain Exception whose message
 * names the method and carries the original message.
 */
using System;
using System.IO;
using System.Xml;
using System.Security;
using System.Security.Cryptography;

namespace SyvaTro
{
    /// <summary>
    /// Definesthe Encryption and Decrypyion methods for XML files.
    /// </summary>
    public class AcpXMLEncryptDecrypt : AcpCryptoBase, IAcpXMLEncryptDecrypt
    {
        /// <summary>
        /// Encryptes the Content of an XML File.
        /// </summary>
        /// <param name="inputFileName">Input XML file.</param>
        /// <param name="outputFileName">Encrypted File.</param>
        public void EncryptXMLFile(string inputFileName, string outputFileName)
        {
            //read the file
            FileStream fileStream = null, cryptStream = null;
            try
            {
                // The input is opened read-only, and the output file is created only after the
                // input parses as XML, so invalid input leaves no output file.
                fileStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read);

                // IsXMLValid throws on a parse failure instead of returning false, and parsing
                // moves the stream position, which is why the stream is rewound.
                if (IsXMLValid(fileStream))
                {
                    fileStream.Seek(0, SeekOrigin.Begin);
                    byte[] inDataBytes = new byte[fileStream.Length];
                    fileStream.Read(inDataBytes, 0, inDataBytes.Length);

                    // FileMode.Create replaces any existing file of that name.
                    cryptStream = new FileStream(outputFileName, FileMode.Create);

                    // Write Header.
                    AcpCryptoHeader cryptoHeader  = new AcpCryptoHeader();
                    cryptStream.Write(cryptoHeader.Data, 0, cryptoHeader.Data.Length);

                    SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) cryptoHeader.Key;
                    ICryptoTransform encryptor = symAlgo.CreateEncryptor();
                    CryptoStream cryptoWriter = new CryptoStream(cryptStream, encryptor, CryptoStreamMode.Write);

                    // Write a randomly generated salt.
                    byte[] salt = AcpRNGenerator.GenerateSalt(7, AcpCryptoDefs.ACP_MAX_SALT_LEN);
                    cryptoWriter.Write(salt, 0, salt.Length);
                    cryptoWriter.Write(inDataBytes, 0, inDataBytes.Length);
                    // FlushFinalBlock writes the last padded block before the streams are closed.
                    cryptoWriter.FlushFinalBlock();

                    fileStream.Close();
                    cryptoWriter.Close();
                    cryptStream.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("AcpXMLEncryptDecrypt.EncryptXMLFile - Exception: " + ex.Message);
            }
            finally
            {
                // This runs after an exception too; closing a FileStream that was already closed
                // in the try has no effect.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                if (cryptStream != null)
                {
                    cryptStream.Close();
                }
            }
        }

        /// <summary>
        /// Encryptes the Content of an XML Document.
        /// </summary>
        /// <param name="doc">Input XML document.</param>
        /// <param name="outputFileName">Encrypted File.</param>
        public void EncryptXMLDoc(XmlDocument doc, string outputFileName)
        {
            try
            {
                MemoryStream memStream = new MemoryStream();
                // The document is serialized to memory first so that its bytes can be written
                // through the encryptor in a single call.
                doc.Save(memStream);

                memStream.Seek(0, SeekOrigin.Begin);
                byte[] inDataBytes = new byte[memStream.Length];
                memStream.Read(inDataBytes, 0, inDataBytes.Length);
                
                FileStream cryptStream = new FileStream(outputFileName, FileMode.Create);

                // Write Header.
                AcpCryptoHeader cryptoHeader  = new AcpCryptoHeader();
                cryptStream.Write(cryptoHeader.Data, 0, cryptoHeader.Data.Length);

                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) cryptoHeader.Key;
                ICryptoTransform encryptor = symAlgo.CreateEncryptor();
                CryptoStream cryptoWriter = new CryptoStream(cryptStream, encryptor, CryptoStreamMode.Write);

                // Write a randomly generated salt.
                byte[] salt = AcpRNGenerator.GenerateSalt(7, AcpCryptoDefs.ACP_MAX_SALT_LEN);
                cryptoWriter.Write(salt, 0, salt.Length);
                cryptoWriter.Write(inDataBytes, 0, inDataBytes.Length);
                cryptoWriter.FlushFinalBlock();

                memStream.Close();
                cryptoWriter.Close();
                cryptStream.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("AcpXMLEncryptDecrypt.EncryptDoc - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Decrypt the content of an XML file.
        /// </summary>
        /// <param name="inputFileName">Encrypted Input File.</param>
        /// <returns>XML Document.</returns>
        public XmlDocument DecryptXMLFile(string inputFileName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the decrypted XML are not
            // fetched.
            xmlDoc.XmlResolver = null;

            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read);
                // ExtractHeader throws if the stream can't seek; a FileStream opened on a disk
                // file can seek.
                byte[] encryptedData = ExtractHeader(fileStream);
                AcpCryptoHeader cryptoHeader = new AcpCryptoHeader(encryptedData);
                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm) cryptoHeader.Key;
                ICryptoTransform decryptor = symAlgo.CreateDecryptor();
                
                CryptoStream cryptoReader = new CryptoStream(fileStream, decryptor, CryptoStreamMode.Read);
                ExtractSalt(cryptoReader);
                // XmlDocument reads the decrypted payload directly, so everything after the header
                // must be XML once the salt is removed.
                xmlDoc.Load(cryptoReader);
                fileStream.Close();
                cryptoReader.Close();
            }
            catch(Exception ex)
            {
                throw new Exception("AcpXMLEncryptDecrypt.DecryptXMLFile - Exception: " + ex.Message);
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return xmlDoc;
        }

        /// <summary>
        /// Works like the file overload but on a caller's stream, which must be seekable and
        /// positioned at the header; the stream is closed when decryption succeeds.
        /// </summary>
        public XmlDocument DecryptXMLFile(System.IO.Stream inputStream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            try
            {
                byte[] encryptedData = ExtractHeader(inputStream);
                AcpCryptoHeader cryptoHeader = new AcpCryptoHeader(encryptedData);
                SymmetricAlgorithm symAlgo = (SymmetricAlgorithm)cryptoHeader.Key;
                ICryptoTransform decryptor = symAlgo.CreateDecryptor();

                CryptoStream cryptoReader = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read);
                ExtractSalt(cryptoReader);
                xmlDoc.Load(cryptoReader);
                inputStream.Close();
                cryptoReader.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("AcpXMLEncryptDecrypt.DecryptXMLFile - Exception: " + ex.Message);
            }
            return xmlDoc;
        }

        /// <summary>
        /// Checks if XML Stream is valid.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private bool IsXMLValid(Stream stream)
        {
            // Returns true or throws: a null stream raises ArgumentNullException and a parse error
            // raises an Exception with the parser's message, so false is never returned.
            bool valid = true;
            if (stream == null)
            {
                valid = false;
                throw new ArgumentNullException("Stream has a null reference.");
            }
            try
            {
                XmlDocument xmlData = new XmlDocument();
                xmlData.XmlResolver = null;
                xmlData.Load(stream);
            }
            catch (Exception ex)
            {
                valid = false;
                throw new Exception("Invalid XML Stream: " + ex.Message);
            }
            return valid;
        }
    }
}
