using System.IO;
using System.Xml;

namespace SyvaTro
{
    /// <summary>
    /// Interface for Encryption and Decryption Classes
    /// </summary>
    public interface IAcpEncryptDecrypt
    {
        byte[] Encrypt(byte[] plainData);
        byte[] Decrypt(byte[] encryptedData);
    }

    /// <summary>
    /// Stream counterpart of IAcpEncryptDecrypt: each method takes a Stream and returns a Stream,
    /// one for writing and one for reading.
    /// </summary>
    public interface IAcpCryptoStream
    {
        Stream GetWriter(Stream stream);
        Stream GetReader(Stream stream);
    }

    /// <summary>
    /// Interface which is implemented to provide encryption and decryption of XML documents
    /// </summary>
    public interface IAcpXMLEncryptDecrypt
    {
        void EncryptXMLFile(string inputFileName, string outputFileName);
        void EncryptXMLDoc(XmlDocument Doc, string outputFileName);
        XmlDocument DecryptXMLFile(string inputFileName);
        /// <summary>
        /// Both DecryptXMLFile overloads return the document, whereas the encrypt methods write it
        /// to outputFileName.
        /// </summary>
        XmlDocument DecryptXMLFile(Stream inputStream);
    }
}
