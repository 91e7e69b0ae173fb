/*
 * Turns a hint recovered from a header into a 256-bit Rijndael key and a 16-byte IV, using CBC
 * mode with PKCS7 padding. The one-argument GetKey, used by AcpCryptoHeader, picks twenty bytes
 * from a table loaded from an embedded resource, at positions computed from a SHA1 hash of the
 * hint. The two-argument GetKey, used by AcpEncryptionHeader, masks the hint itself with a
 * generator seeded from hint bytes at stored positions. Both stretch the resulting bytes with
 * PasswordDeriveBytes using the hint as salt. Both also return the same object built in the
 * constructor, so the next GetKey call on a manager overwrites its key.
 */
namespace SyvaTro
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;

    /// <summary>
    /// Defines the interface to get Key.
    /// </summary>
    internal class AcpKeyManager
    {
        SymmetricAlgorithm m_symmetricKey = null;
        byte[] m_keyData = null;
        string hashType = "SHA1";

        /// <summary>
        /// Constructor
        /// </summary>
        internal AcpKeyManager()
        {
            m_symmetricKey = new RijndaelManaged();
            m_symmetricKey.Mode = CipherMode.CBC;
            m_symmetricKey.Padding = PaddingMode.PKCS7;
            m_symmetricKey.BlockSize = AcpCryptoDefs.ACP_AES_BLOCK_SIZE;
            m_symmetricKey.KeySize = AcpCryptoDefs.ACP_AES_KEY_LENGTH;
        }

        /// <summary>
        /// Returns the Key.
        /// </summary>
        /// <param name="passwdHint"></param>
        /// <returns></returns>
        internal SymmetricAlgorithm GetKey(byte[] passwdHint)
        {
            // The table is reloaded on every call; GetIndexes yields values up to 1023, so the
            // table must hold at least 1024 bytes.
            LoadKeyData();

            // perform the indexing to generate 20 random numbers
            int[] indexes = GetIndexes(passwdHint);
            byte[] reqKeyData = new byte[indexes.Length];

            // now extract the necessary bytes for Key Generation;
            for (int i = 0; i < indexes.Length; i++)
            {
                // Each table byte is XORed with (factor + index) mod 256, where the factor is
                // chosen by index mod 20; for index 925 that gives factor 3083 and mask (3083 +
                // 925) % 256 = 168.
                int addr = indexes[i] % AcpCryptoDefs.randomFactors.Length;
                reqKeyData[i] = (byte)((m_keyData[indexes[i]]) ^ ((AcpCryptoDefs.randomFactors[addr] + indexes[i]) % AcpCryptoDefs.ACP_RANDOM_MODULUS));
            }

            // Ten SHA1 iterations with the hint as salt produce the 32 key bytes.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(reqKeyData, passwdHint, hashType, 10);
            m_symmetricKey.Key = pdb.GetBytes(32);
            m_symmetricKey.IV = GetIV(passwdHint, true);

            return m_symmetricKey;
        }

        /// <summary>
        /// Returns the Key
        /// </summary>
        /// <param name="passwdHint"></param>
        /// <returns></returns>
        internal SymmetricAlgorithm GetKey(byte[] passwdHint, int[] positions)
        {
            if (positions.Length != 4)
            {
                throw new Exception("Indexex Out Of Range");
            }
            AcpRNGenerator rnGen = new AcpRNGenerator();
            byte[] reqKeyData = new byte[passwdHint.Length];

            for (int i = 0; i < passwdHint.Length; i++)
            {
                // Hint byte i is XORed with the generator's next value, after the generator is
                // seeded from the hint byte at a stored position.
                rnGen.SNetRandomValue = passwdHint[positions[i % 3]];
                reqKeyData[i] = (byte)(passwdHint[i] ^ rnGen.NextSNetRandomValue);
            }

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(reqKeyData, passwdHint, hashType, 10);
            m_symmetricKey.Key = pdb.GetBytes(32);
            m_symmetricKey.IV = GetIV(reqKeyData, false);

            return m_symmetricKey;
        }

        /// <summary>
        /// Returns IV
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fromDB"></param>
        /// <returns></returns>
        private byte[] GetIV(byte[] data, bool fromDB)
        {
            byte[] iv = new byte[AcpCryptoDefs.ACP_AES_IV_LENGTH];

            if (fromDB)
            {
                int[] indexes = GetIndexes(data);

                for (int i = 0; i < iv.Length; i++)
                {
                    // Reads indexes 18 down to 3, skipping the last one, and uses the table bytes
                    // at those positions as the IV.
                    iv[i] = m_keyData[indexes[indexes.Length - 2 - i]];
                }
            }
            else
            {
                for (int i = 0; i < iv.Length; i++)
                {
                    // Takes the 16 bytes before the last one in reverse order, data[length-2] down
                    // to data[length-17], so data needs at least 17 bytes.
                    iv[i] = data[(data.Length) - 2 - i];
                }
            }
            return iv;
        }

        /// <summary>
        /// Loads the Key Data.
        /// </summary>
        private void LoadKeyData()
        {
            // If the resource can't be opened or read, the exception is swallowed and m_keyData
            // keeps its previous value, which is null on a new manager, so GetKey fails when it
            // indexes the table.
            try
            {
                Stream openFileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvaTro.Acpcrypto.def");

                BinaryFormatter binaryFormatter = new BinaryFormatter();
                m_keyData = (Byte[])binaryFormatter.Deserialize(openFileStream);

                openFileStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the Index values.
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>Index values</returns>
        private int[] GetIndexes(byte[] data)
        {
            int[] indexes = new int[20];

            int min = 0;
            byte[] alg;
            SHA1 hash = new SHA1CryptoServiceProvider();
            alg = hash.ComputeHash(data);
            for (int i = 0; i < alg.Length; i++)
            {
                min += alg[i];
            }
            // The twenty hash bytes sum to at most 5100, and that sum reduced mod 1024 seeds the
            // sequence; each next index is (previous * factor[i] + 25173) mod 1024. With a sum of
            // 2600 the seed is 552, and the first index is (552 * 47381 + 25173) % 1024 = 925. The
            // products stay within int range.
            int prevIndex = min % AcpCryptoDefs.ACP_PASSWD_MODULUS;

            for (int i = 0; i < indexes.Length; i++)
            {
                indexes[i] = ((prevIndex * AcpCryptoDefs.randomFactors[i]) + AcpCryptoDefs.ACP_RANDOM_GEN1) % AcpCryptoDefs.ACP_PASSWD_MODULUS;
                prevIndex = indexes[i];
            }
            return indexes;
        }
    }

}
