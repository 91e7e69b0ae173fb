/*
 * Scrambles a byte array with a running XOR key and restores it, placing a header of generator
 * bytes before the data. Encrypt seeds an AcpRNGenerator from the clock, stores three key bytes in
 * the header and derives the first working key from them. Each data byte is XORed with the working
 * key, which then absorbs the plain byte and the next generator value. Decrypt and DecryptChar
 * replay these steps: header bytes only set the keys, and later bytes update the key in the same
 * order, so both sides must draw from the generator in matching sequence. XOR results of 26 or 27
 * are sent as escape pairs.
 */
using System;

namespace SyvaTro
{
    /// <summary>
    /// This Class provides the implementation of a scaled-down
    /// version encryption algorithm
    /// </summary>
    public class AcpSmartNetAlgorithm
    {
        #region Private Declarations

        /// <summary>
        /// A 27 in the output marks an escape pair; 0xE5 after it stands for 26, any other byte for
        /// 27.
        /// </summary>
        private const int SMARTNET_ESCAPE = 27;
        private const int SMARTNET_EOF = 26;
        private const int SMARTNET_START_POS = 0;

        /// <summary>
        /// Running XOR key, reset whenever a first byte is processed.
        /// </summary>
        private byte working_key;
        /// <summary>
        /// Number of header bytes the decoder has consumed; the header ends when this reaches
        /// ACP_START_ENCRYPT.
        /// </summary>
        private uint char_pos;
        /// <summary>
        /// Set after the decoder reads an escape marker, so the next byte chooses between 26 and
        /// 27.
        /// </summary>
        private bool was_escape;
        /// <summary>
        /// Header key bytes captured by the decoder; arrival of m_key3 triggers the key derivation.
        /// </summary>
        private byte m_key1;
        private byte m_key2;
        private byte m_key3;
        private byte chr;
        /// <summary>
        /// Replaced on each first byte and read for header values and per-byte key updates.
        /// </summary>
        private AcpRNGenerator rng;
        #endregion

        #region Internal Methods
        /// <summary>
        /// This method encrypts all the data passed and returns
        /// the encrypted data with a header
        /// </summary>
        /// <param name="input">Data to Encrypt</param>
        /// <returns>Encrypted Data</returns>
        internal byte[] Encrypt(byte[] input)
        {
            byte[] encrypted = null;
            int inbufSize = input.Length;
            // Room for the header plus two bytes per input byte, the most one byte grows to with
            // an escape pair.
            encrypted = new byte[10 + (2 * inbufSize)];
            int encrypted_index = 0;
            // The first byte also writes the header, so an empty input throws
            // IndexOutOfRangeException here.
            encrypted_index += this.encryptChar(input[0], true, encrypted, encrypted_index);

            //Encrypts the Data, char by char
            for (int i = 1; i < inbufSize; i++)
            {
                encrypted_index += this.encryptChar(input[i], false, encrypted, encrypted_index);
            }

            //converts this buffer to a proper sized buffer
            byte[] final_encrypt = new byte[encrypted_index];
            Array.Copy(encrypted, final_encrypt, encrypted_index);
            // The total output length, header included, goes into the header; the cast keeps only
            // its low eight bits, and the decoder's header switch ignores this position.
            final_encrypt[AcpCryptoDefs.ACP_HDR_LEN_ADDR] = (byte)final_encrypt.Length;
            return final_encrypt;
        }

        /// <summary>
        /// Internal Method for encrypting each character
        /// </summary>
        /// <param name="in_buf">Character to Encrypt</param>
        /// <param name="is_first_char">Check if this is first character or not</param>
        /// <param name="encrypt_buffer">Buffer holding the encrypted string</param>
        /// <param name="nPos">Current Buffer Position in encrypt_buffer</param>
        /// <returns>Returns the Number of Encrypted Characters</returns>
        private int encryptChar(byte in_buf, bool is_first_char, byte[] encrypt_buffer, int nPos)
        {
            byte b;
            byte rand_chr;
            int count;
            int n;
            if (is_first_char)
            {

                // The first byte is written with nPos 0, so the ACP_START_ENCRYPT clock-seeded
                // values fill the buffer from index 0.
                this.rng = new AcpRNGenerator();
                for (count = 0; count < AcpCryptoDefs.ACP_START_ENCRYPT; count++)
                {
                    encrypt_buffer[count] = (byte)this.rng.NextSNetRandomValue;
                }

                encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY1_ADDR] = (byte)this.rng.NextSNetRandomValue;
                encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY2_ADDR] = (byte)this.rng.NextSNetRandomValue;
                encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY3_ADDR] = (byte)this.rng.NextSNetRandomValue;
                byte key1 = encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY1_ADDR];
                byte key2 = encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY2_ADDR];
                byte key3 = encrypt_buffer[AcpCryptoDefs.ACP_HDR_KEY3_ADDR];
                // Seed is key1 plus key2 minus key3 under ACP_RANDOM_MODULUS, the formula
                // decryptChar applies on reading key3; the next draw becomes the first working
                // key.
                key1 = (byte)((key1 + key2) % AcpCryptoDefs.ACP_RANDOM_MODULUS);
                key1 = (byte)((key1 - key3) % AcpCryptoDefs.ACP_RANDOM_MODULUS);
                this.rng.SNetRandomValue = key1;
                this.working_key = (byte)this.rng.NextSNetRandomValue;
                // Data begins right after the header.
                n = AcpCryptoDefs.ACP_START_ENCRYPT;
            }
            else
            {
                n = 0;
            }
            byte ch = in_buf;
            b = (byte)(ch ^ this.working_key);

            // A 26 becomes 27 then 0xE5; a 27 becomes 27 then a filler byte that is none of 0xE5,
            // 27 or 26. Example: working key 0x10 and plain 0x0A give 0x1A (26), so the output is
            // 27, 0xE5.
            if ((b == SMARTNET_EOF) || (b == SMARTNET_ESCAPE))
            {
                encrypt_buffer[n + nPos] = SMARTNET_ESCAPE;
                n++;
                if (b == SMARTNET_ESCAPE)
                {
                    // Filler draws move the generator, and the state is then set back to keyPos.
                    byte keyPos = (byte)this.rng.SNetRandomValue;
                    do
                    {
                        b = (byte)this.rng.NextSNetRandomValue;
                    } while ((b == 0xE5) || (b == SMARTNET_ESCAPE) || (b == SMARTNET_EOF));
                    this.rng.SNetRandomValue = keyPos;
                }
                else
                {
                    b = 0xE5;
                }
            }
            encrypt_buffer[n + nPos] = b;
            n++;

            rand_chr = (byte)this.rng.NextSNetRandomValue;
            // The key absorbs the plain byte ch, not the output, and the generator advances once
            // per data byte, a step decryptChar repeats after recovering ch.
            this.working_key = (byte)((this.working_key + ch + rand_chr) % AcpCryptoDefs.ACP_RANDOM_MODULUS);
            return (n);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// This function decrypts the Buffer passed
        /// </summary>
        /// <param name="input">Input to be decrypted</param>
        /// <returns>Decrypted Data in bytes</returns>
        internal byte[] Decrypt(byte[] input)
        {
            int n = 0;
            int i = 0;
            int inbufSize = input.Length;
            // Output cannot exceed input length, since header and escape bytes yield nothing.
            byte[] decrypted = new byte[inbufSize];
            bool is_first = true;
            for (i = 0; i < inbufSize; i++)
            {
                // Each call returns 0 or 1, which advances the write position.
                n += this.decryptChar(input[i], decrypted, is_first, n);
                is_first = false;
            }
            byte[] final_decrypt = new byte[n];
            Array.Copy(decrypted, final_decrypt, n);
            return final_decrypt;

        }

        /// <summary>
        /// Function Decrypts the data character by character passed
        /// REFER: Decrypt() to know more
        /// </summary>
        /// <param name="in_buf">Character to be Decrypted</param>
        /// <param name="decrypt_buffer">Byte to hold Decrypted Data</param>
        /// <param name="is_first">Check if the character is first or not</param>
        /// <returns>Returns the Number of Characters Decrypted</returns>
        public int DecryptChar(byte in_buf, out byte decrypt_buffer, bool is_first)
        {
            // Streaming form: feed bytes one at a time with is_first true only for the first; a
            // return of 0 means header or escape marker, and decrypt_buffer stays 0.
            int n = 0;

            decrypt_buffer = 0;
            byte[] decrypt_byte = new byte[1];
            n = this.decryptChar(in_buf, decrypt_byte, is_first, 0);
            if (n > 0)
            {
                decrypt_buffer = decrypt_byte[0];
            }

            return n;
        }

        private int decryptChar(byte in_buf, byte[] decrypt_buffer, bool is_first, int position)
        {
            int n = 0;
            byte end = 0;


            if (is_first)
            {
                // A first byte discards any previous stream's keys and escape flag.
                this.char_pos = SMARTNET_START_POS;
                this.was_escape = false;
                this.m_key1 = 0;
                this.m_key2 = 0;
                this.m_key3 = 0;
                this.working_key = 0;
                this.chr = 0;
                this.rng = new AcpRNGenerator();
            }

            // Header bytes produce no output; only the three key positions are kept.
            if (this.char_pos < AcpCryptoDefs.ACP_START_ENCRYPT)
            {
                switch ((int)this.char_pos)
                {
                    case AcpCryptoDefs.ACP_HDR_KEY1_ADDR: this.m_key1 = in_buf;
                        break;
                    case AcpCryptoDefs.ACP_HDR_KEY2_ADDR: this.m_key2 = in_buf;
                        break;
                    case AcpCryptoDefs.ACP_HDR_KEY3_ADDR: this.m_key3 = in_buf;
                        // Key1 and key2 must already have been read, since this case derives the
                        // seed from them exactly as encryptChar does.
                        int key = m_key1;
                        key = (key + m_key2) % AcpCryptoDefs.ACP_RANDOM_MODULUS;
                        key = (key - m_key3) % AcpCryptoDefs.ACP_RANDOM_MODULUS;
                        this.rng.SNetRandomValue = key;
                        this.working_key = (byte)this.rng.NextSNetRandomValue;
                        break;
                    default: break;
                }
                this.char_pos++;
            }
            else
            {
                if (this.was_escape)
                {
                    // After an escape marker, 0xE5 means the XOR result was 26 and any other byte
                    // means 27.
                    end = 0xE5;
                    if (in_buf == end)
                    {
                        this.chr = SMARTNET_EOF;
                    }
                    else
                    {
                        this.chr = SMARTNET_ESCAPE;
                    }
                    this.was_escape = false;
                    n++;
                }
                else if (in_buf == SMARTNET_ESCAPE)
                {
                    // The marker itself produces no output.
                    this.was_escape = true;
                }
                else
                {
                    this.chr = in_buf;
                    n++;
                }

                if (n != 0)
                {
                    // Undoing the XOR recovers the plain byte: 26 XOR 0x10 gives 0x0A in the
                    // example, and that byte feeds the key update as in encryptChar.
                    this.chr ^= this.working_key;
                    int rand_chr = this.rng.NextSNetRandomValue;
                    this.working_key = (byte)((this.working_key + this.chr + rand_chr) % AcpCryptoDefs.ACP_RANDOM_MODULUS);
                    decrypt_buffer[position] = this.chr;
                }
            }
            return (n);
        }
        #endregion
    }
}
