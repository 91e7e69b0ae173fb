using System.IO;
using SyvaTro;

namespace Pritatro.Common.CommonLib
{
    /// <summary>
    /// At-rest encryption of PBA and job files, on SyvaTro's AcpCryptoStream.
    /// </summary>
    public class EnDecryptStreamHelper
    {
        /// <summary>
        /// The only instance. The constructor is private, so every caller shares this helper.
        /// </summary>
        public static readonly EnDecryptStreamHelper Instance = new EnDecryptStreamHelper();

        private EnDecryptStreamHelper()
        {
        }

        public Stream CreateCryptoFlStream(string path, FileAccess access)
        {
            // A read decrypts from the file's bytes, so a refused file is not left open.
            if (access == FileAccess.Read)
            {
                return CreateCryptoFlStream(new MemoryStream(File.ReadAllBytes(path)), true);
            }
            // Any access other than Read writes. FileMode.Create truncates an existing file, and
            // the caller owns and must dispose the returned stream.
            return CreateCryptoFlStream(new FileStream(path, FileMode.Create, access), false);
        }

        /// <summary>
        /// A decrypting stream over <paramref name="stream"/> when <paramref name="forRead"/>, else an encrypting CryptoStream.
        /// </summary>
        public Stream CreateCryptoFlStream(Stream stream, bool forRead)
        {
            AcpCryptoStream crypto = new AcpCryptoStream();
            // The result wraps the given stream; the choice between reader and writer rests only
            // on forRead.
            return forRead ? crypto.GetReader(stream) : crypto.GetWriter(stream);
        }

        /// <summary>
        /// Copies from the stream's current position to its end. The stream itself is left open.
        /// </summary>
        public byte[] GetBytesFromStream(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
