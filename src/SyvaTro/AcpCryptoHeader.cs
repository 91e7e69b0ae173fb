/*
 * Builds and reads the header that comes before each encrypted payload and from which the payload
 * key is derived. Creating a header fills random salt and hint bytes, hides a length or four
 * indexes inside the salt's bits, and encrypts the whole buffer with AcpSmartNetAlgorithm. Data is
 * that encrypted buffer, which is written in the clear ahead of the payload. Reading Key decrypts
 * Data again, recovers the hint and the hidden values, and passes them to AcpKeyManager, which
 * returns a configured Rijndael object. AcpCryptoHeader serves the stream and XML classes and
 * AcpEncryptionHeader the byte-array class, and the two decode their buffers differently.
 */
namespace SyvaTro
{
    using System;

    /// <summary>
    /// The base crypto header class.
    /// </summary>
    internal abstract class AcpCryptoHeaderBase
    {
        internal abstract byte[] Data
        {
            get;
        }
        internal abstract object Key
        {
            get;
        }
    }

    /// <summary>
    /// Encapsulates crypto header for Symmetric Cipher.
    /// </summary>
    internal class AcpCryptoHeader : AcpCryptoHeaderBase
    {
        /// <summary>
        /// Encrypted header bytes; ExtractHeader later recovers them from a stream by taking byte
        /// ACP_HDR_LEN_ADDR as the array's length, so the encrypted form must carry its own length
        /// there.
        /// </summary>
        byte[] data;

        /// <summary>
        /// Constructor. Takes encrypted data as the input.
        /// </summary>
        /// <param name="encryptedData"></param>
        internal AcpCryptoHeader(byte[] encryptedData)
        {
            data = encryptedData;
        }

        internal AcpCryptoHeader()
        {
            Create();
        }

        /// <summary>
        /// Encrypts the given input plain data.
        /// </summary>
        /// <param name="plainData"></param>
        /// <returns></returns>
        private byte[] Encrypt(byte[] plainData)
        {
            AcpSmartNetAlgorithm smartnetAlgo = new AcpSmartNetAlgorithm();
            return smartnetAlgo.Encrypt(plainData);
        }

        /// <summary>
        /// Decrypts the stored cryptoheader.
        /// </summary>
        /// <returns></returns>
        private byte[] Decrypt()
        {
            AcpSmartNetAlgorithm smartnetAlgo = new AcpSmartNetAlgorithm();
            return smartnetAlgo.Decrypt(data);
        }

        /// <summary>
        /// Acquires the encrypted data.
        /// </summary>
        internal override byte[] Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Returns the key.
        /// </summary>
        internal override object Key
        {
            // Each read decrypts data again and builds a new AcpKeyManager, so every call returns
            // a separate Rijndael object with the same key and IV.
            get
            {
                byte[] plainData = Decrypt();
                byte[] copyData = null;

                // Extract Password Hint
                int saltLen = AcpRNGenerator.GetSaltLength(plainData);
                // The decrypted buffer is salt, then hint, then a second salt; only the hint,
                // located by the salt length and the length hidden in bytes 4 to 7, reaches the
                // key manager.
                int pwdLen = GetPasswordLength(plainData);
                copyData = new byte[pwdLen];
                Array.Copy(plainData, saltLen, copyData, 0, copyData.Length);

                AcpKeyManager keyManager = new AcpKeyManager();
                return keyManager.GetKey(copyData);
            }
        }

        private void Create()
        {
            // Generate Salt.
            byte[] salt = AcpRNGenerator.GenerateSalt(16, 32);
            // The hint bytes become the key manager's input, while salt2 only pads the buffer and
            // is not read back by Key.
            byte[] passwordHint = AcpRNGenerator.GenerateRandomBytes(8, 64);
            byte[] salt2 = AcpRNGenerator.GenerateSalt(16, 32);
            // The hint length is written into the first salt's bits before the salt is copied into
            // cryptInfo, so the copy carries it.
            SavePasswordLength(salt, passwordHint.Length);
            byte[] cryptInfo = new byte[salt.Length + passwordHint.Length + salt2.Length];
            Array.Copy(salt, 0, cryptInfo, 0, salt.Length);
            Array.Copy(passwordHint, 0, cryptInfo, salt.Length, passwordHint.Length);
            Array.Copy(salt2, 0, cryptInfo, salt.Length + passwordHint.Length, salt2.Length);            
            data = Encrypt(cryptInfo);
        }

        /// <summary>
        /// Spreads the low eight bits of val over bytes 4 to 7, keeping each pair of bits at its
        /// own position. For val 45 (binary 00101101) this puts 01 in byte 4's bits 0-1, 11 in byte
        /// 5's bits 2-3, 10 in byte 6's bits 4-5 and 00 in byte 7's bits 6-7, and leaves the other
        /// bits of those salt bytes unchanged. dest must be at least eight bytes long.
        /// </summary>
        private void SavePasswordLength(byte[] dest, int val)
        {
            dest[4] = (byte)((dest[4] & 0xFC) | (val & 0x03));
            dest[5] = (byte)((dest[5] & 0xF3) | (val & 0x0C));
            dest[6] = (byte)((dest[6] & 0xCF) | (val & 0x30));
            dest[7] = (byte)((dest[7] & 0x3F) | (val & 0xC0));
        }

        private int GetPasswordLength(byte[] plainData)
        {
            int val = 0;
            if (plainData != null)
            {
                // Reverses SavePasswordLength by ORing the masked bits; for the example there, 1 |
                // 12 | 32 | 0 gives 45.
                val = (plainData[4] & 0x03) | (plainData[5] & 0x0C) | (plainData[6] & 0x30) | (plainData[7] & 0xC0);
            }
            else
            {
                throw new Exception("Invalid Data");
            }
            return val;
        }
    }

    internal class AcpEncryptionHeader : AcpCryptoHeaderBase
    {
        byte[] data;

        /// <summary>
        /// Constructor. Takes encrypted data as the input.
        /// </summary>
        /// <param name="encryptedData"></param>
        internal AcpEncryptionHeader(byte[] encryptedData)
        {
            data = encryptedData;
        }


        internal AcpEncryptionHeader()
        {
            Create();
        }

        /// <summary>
        /// Encrypts the given input plain data.
        /// </summary>
        /// <param name="plainData"></param>
        /// <returns></returns>
        private byte[] Encrypt(byte[] plainData)
        {
            AcpSmartNetAlgorithm smartnetAlgo = new AcpSmartNetAlgorithm();
            return smartnetAlgo.Encrypt(plainData);
        }

        /// <summary>
        /// Decryptes the data.
        /// </summary>
        /// <returns></returns>
        private byte[] Decrypt()
        {
            AcpSmartNetAlgorithm smartnetAlgo = new AcpSmartNetAlgorithm();
            return smartnetAlgo.Decrypt(data);
        }

        /// <summary>
        /// Gets the cryptoheader data for this instance.
        /// </summary>
        internal override byte[] Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Gets a SymmetricAlgorithm encapsulating AES key.
        /// </summary>
        internal override object Key
        {
            get
            {
                byte[] plainData = Decrypt();
                byte[] copyData = null;  

                // Extract Password Hint.
                int saltLen = AcpRNGenerator.GetSaltLength(plainData);
                // Everything after the salt is the hint, because this header has no second salt;
                // the indexes are read from the salt part of the same buffer.
                copyData = new byte[plainData.Length - saltLen];
                Array.Copy(plainData, saltLen, copyData, 0, copyData.Length);

                int[] indexes = GetKeyIndexes(plainData);

                AcpKeyManager keyManager = new AcpKeyManager();
                return keyManager.GetKey(copyData, indexes);
            }
        }

        private void Create()
        {
            // Generate Salt.
            byte[] salt = AcpRNGenerator.GenerateSalt(32, 64);
            byte[] passwordHint = AcpRNGenerator.GenerateRandomBytes(64, 128);

            // Indexes are drawn from 0 up to the last hint position and hidden in the salt before
            // it is copied into cryptInfo.
            SaveKeyIndexes(salt, passwordHint.Length - 1);

            byte[] cryptInfo = new byte[salt.Length + passwordHint.Length];
            Array.Copy(salt, 0, cryptInfo, 0, salt.Length);
            Array.Copy(passwordHint, 0, cryptInfo, salt.Length, passwordHint.Length);

            data = Encrypt(cryptInfo);
        }

        /// <summary>
        /// Hides four random indexes in the salt, each spread the same way as in SavePasswordLength
        /// over four consecutive bytes starting at 7, 11, 15 and 19. dest must therefore be at
        /// least 23 bytes long, and only the low eight bits of each index are kept.
        /// </summary>
        private void SaveKeyIndexes(byte[] dest, int max)
        {
            int[] indexes = new int[4];
            for (int i = 0; i < 4; i++)
            {
                indexes[i] = AcpRNGenerator.GenerateRandomNumber(0, max);
                dest[7 + (4 * i)] = (byte)((dest[7 + (4 * i)] & 0xFC) | (indexes[i] & 0x03));
                dest[8 + (4 * i)] = (byte)((dest[8 + (4 * i)] & 0xF3) | (indexes[i] & 0x0C));
                dest[9 + (4 * i)] = (byte)((dest[9 + (4 * i)] & 0xCF) | (indexes[i] & 0x30));
                dest[10 + (4 * i)] = (byte)((dest[10 + (4 * i)] & 0x3F) | (indexes[i] & 0xC0));
            }
        }

        private int[] GetKeyIndexes(byte[] src)
        {
            int[] val = new int[4];
            for (int i = 0; i < 4; i++)
            {
                val[i] = (src[7 + (4 * i)] & 0x03) | (src[8 + (4 * i)] & 0x0C) | (src[9 + (4 * i)] & 0x30) | (src[10 + (4 * i)] & 0xC0);
            }
            return val;
        }
    }
}
