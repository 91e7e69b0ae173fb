/*
 * Supplies random values in two ways: an instance holds an integer state that a congruential step
 * advances on each read of NextSNetRandomValue, while the static helpers draw from
 * RNGCryptoServiceProvider. GenerateRandomNumber turns four provider bytes into a seed for
 * System.Random and returns a value in an inclusive range. GenerateRandomBytes and GenerateSalt
 * use it to pick a length, then fill the buffer with nonzero bytes. GenerateSalt hides the chosen
 * length in bit pairs of the first four bytes, and GetSaltLength must read them back with the same
 * masks.
 */
using System;
using System.Security.Cryptography;

namespace SyvaTro
{
    /// <summary>
    /// This class generates random values for Encryption
    /// </summary>
    class AcpRNGenerator
    {
        #region Private Declarations
        /// <summary>
        /// Current state of the sequence; reading NextSNetRandomValue replaces it, and setting
        /// SNetRandomValue reseeds it, so equal seeds give equal sequences.
        /// </summary>
        private int m_SNetRandomValue;
        #endregion

        #region Constructor
        internal AcpRNGenerator()
        {
            // Starting state is the clock ticks reduced by ACP_RANDOM_TIME_MODULUS, unless a
            // caller overwrites it through SNetRandomValue.
            this.m_SNetRandomValue = (int)(DateTime.Now.Ticks % AcpCryptoDefs.ACP_RANDOM_TIME_MODULUS);
        } 
        #endregion

        #region Properties
        internal int SNetRandomValue
        {
            get
            {
                return this.m_SNetRandomValue;
            }
            set
            {
                this.m_SNetRandomValue = value;
            }
        }

        internal int NextSNetRandomValue
        {
            get
            {
                // State times ACP_RANDOM_GEN1 plus ACP_RANDOM_GEN2, reduced by ACP_RANDOM_MODULUS,
                // is both stored and returned, so every read advances the sequence.
                this.m_SNetRandomValue = (this.m_SNetRandomValue * AcpCryptoDefs.ACP_RANDOM_GEN1 + AcpCryptoDefs.ACP_RANDOM_GEN2) % AcpCryptoDefs.ACP_RANDOM_MODULUS;
                return (this.m_SNetRandomValue);
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Generates a Random Buffer of Length between minLength and maxLength
        /// </summary>
        /// <param name="minLength">Min Buffer Length</param>
        /// <param name="maxLength">Max Buffer Length</param>
        /// <returns>Returns random bytes</returns>
        internal static byte[] GenerateRandomBytes(int minLength, int maxLength)
        {
            // Both bounds are inclusive, so equal bounds give exactly that length.
            int randomBufferLength = GenerateRandomNumber(minLength, maxLength);
            byte[] randomBuffer = new byte[randomBufferLength];
            RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider();
            rngProvider.GetNonZeroBytes(randomBuffer);
            return randomBuffer;
        }

        /// <summary>
        /// Generates a random number between minValue and maxValue
        /// </summary>
        /// <param name="minValue">Minimum Value</param>
        /// <param name="maxValue">Maximum Value</param>
        /// <returns>Random Number</returns>
        internal static int GenerateRandomNumber(int minValue, int maxValue)
        {
            byte[] randomData = new byte[4];
            RNGCryptoServiceProvider numberProvider = new RNGCryptoServiceProvider();

            numberProvider.GetBytes(randomData);
            // Masking the top byte with 0x7f clears the sign bit, so the seed built from the four
            // big-endian bytes is never negative.
            int seed = ((randomData[0] & 0x7f) << 24 |
            randomData[1] << 16 |
            randomData[2] << 8 |
            randomData[3]);
            Random rndNumber = new Random(seed);
            // Random.Next excludes its upper bound, so adding one makes maxValue itself a possible
            // result.
            return rndNumber.Next(minValue, maxValue + 1);
        }

        /// <summary>
        /// Generates Random data of length minLen and maxLen
        /// </summary>
        /// <param name="minLen">Min Length</param>
        /// <param name="maxLen">Max Length</param>
        ///  <returns>Salted Data</returns>
        internal static byte[] GenerateSalt(int minLen, int maxLen)
        {
            int len = 0;
            // Bounds are checked against ACP_MIN_SALT_LEN, then for order, then against
            // ACP_MAX_SALT_LEN; each failure throws a plain Exception.
            if (minLen < AcpCryptoDefs.ACP_MIN_SALT_LEN || maxLen < AcpCryptoDefs.ACP_MIN_SALT_LEN)
            {
                throw new Exception("Invalid min Length");
            }
            if (minLen > maxLen)
            {
                throw new Exception("Min Length cannot be greater Maximum Length");
            }
            if (maxLen > AcpCryptoDefs.ACP_MAX_SALT_LEN)
            {
                throw new Exception("Invalid max Length");
            }

            if (minLen == maxLen)
            {
                len = minLen;
            }
            else
            {
                len = GenerateRandomNumber(minLen, maxLen);
            }
            RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider();
            byte[] randBuffer = new byte[len];
            rngProvider.GetNonZeroBytes(randBuffer);
            // Each of the first four bytes gives up one bit pair to len: bits 0-1 in byte 0, 2-3
            // in byte 1, 4-5 in byte 2, 6-7 in byte 3. For len 37 (0x25) the stored pairs are
            // 0x01, 0x04, 0x20 and 0x00. Only the low eight bits of len survive.
            randBuffer[0] = (byte)((randBuffer[0] & 0xfc) | (len & 0x03));
            randBuffer[1] = (byte)((randBuffer[1] & 0xf3) | (len & 0x0c));
            randBuffer[2] = (byte)((randBuffer[2] & 0xcf) | (len & 0x30));
            randBuffer[3] = (byte)((randBuffer[3] & 0x3f) | (len & 0xc0));

            return randBuffer;

        }

        /// <summary>
        /// Returns the Length of the SALT used
        /// </summary>
        /// <param name="saltedData">SaltedData</param>
        /// <returns>Length of Salt</returns>
        internal static int GetSaltLength(byte[] saltedData)
        {
            int len = 0;
            if (saltedData != null)
            {
                // OR-ing the four masked pairs rebuilds the length: 0x01|0x04|0x20|0x00 gives 37.
                // Arrays shorter than four bytes raise IndexOutOfRangeException.
                len = (saltedData[0] & 0x03) |
                      (saltedData[1] & 0x0c) |
                      (saltedData[2] & 0x30) |
                      (saltedData[3] & 0xc0);
            }
            else
            {
                throw new Exception("Invalid Data");
            }
            return len;
        } 
        #endregion
    }
}
