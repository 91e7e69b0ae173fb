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

        private const int TORNEVAN_TESCAPE = 27;
        private const int TORNEVAN_TEOF = 26;
        private const int TORNEVAN_START_POS = 0;

        private byte working_key;
        private uint char_pos;
        private bool was_escape;
        private byte m_key1;
        private byte m_key2;
        private byte m_key3;
        private byte chr;
        private AcpRNGenerator tornevanRng;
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
            encrypted = new byte[10 + (2 * inbufSize)];
            int encrypted_index = 0;
            encrypted_index += this.encryptChar(input[0], true, encrypted, encrypted_index);

            //Encrypts the Data, char by char
            for (int i = 1; i < inbufSize; i++)
            {
                encrypted_index += this.encryptChar(input[i], false, encrypted, encrypted_index);
            }

            //converts this buffer to a proper sized buffer
            byte[] final_encrypt = new byte[encrypted_index];
            Array.Copy(encrypted, final_encrypt, encrypted_index);
            final_encrypt[7] = (byte)final_encrypt.Length;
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
            DateTime dt = System.DateTime.Now;
            long time = dt.Ticks;

            byte b;
            byte rand_chr;
            int count;
            int n;
            if (is_first_char)
            {

                this.tornevanRng = new AcpRNGenerator();
                for (count = 0; count < 9; count++)
                {
                    encrypt_buffer[count] = (byte)this.tornevanRng.NextSNetRandomValue;
                }

                encrypt_buffer[5] = (byte)this.tornevanRng.NextSNetRandomValue;
                encrypt_buffer[6] = (byte)this.tornevanRng.NextSNetRandomValue;
                encrypt_buffer[8] = (byte)this.tornevanRng.NextSNetRandomValue;
                byte key1 = encrypt_buffer[5];
                byte key2 = encrypt_buffer[6];
                byte key3 = encrypt_buffer[8];
                key1 = (byte)((key1 + key2) % 256);
                key1 = (byte)((key1 - key3) % 256);
                this.tornevanRng.SNetRandomValue = key1;
                this.working_key = (byte)this.tornevanRng.NextSNetRandomValue;
                n = 9;
            }
            else
            {
                n = 0;
            }
            byte ch = in_buf;
            b = (byte)(ch ^ this.working_key);

            if ((b == TORNEVAN_TEOF) || (b == TORNEVAN_TESCAPE))
            {
                encrypt_buffer[n + nPos] = (byte)TORNEVAN_TESCAPE;
                n++;
                if (b == TORNEVAN_TESCAPE)
                {
                    byte KEY_POS = (byte)this.tornevanRng.SNetRandomValue;
                    do
                    {
                        b = (byte)this.tornevanRng.NextSNetRandomValue;
                    } while ((b == unchecked((byte)-27)) || (b == TORNEVAN_TESCAPE) || (b == TORNEVAN_TEOF));
                    this.tornevanRng.SNetRandomValue = KEY_POS;
                }
                else
                {
                    b = (byte)0xE5;
                }
            }
            encrypt_buffer[n + nPos] = b;
            n++;

            rand_chr = (byte)this.tornevanRng.NextSNetRandomValue;
            this.working_key = (byte)((this.working_key + ch + rand_chr) % 256);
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
            byte[] decrypted = new byte[inbufSize];
            bool is_first = true;
            for (i = 0; i < inbufSize; i++)
            {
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
                this.char_pos = (uint)TORNEVAN_START_POS;
                this.was_escape = false;
                this.m_key1 = 0;
                this.m_key2 = 0;
                this.m_key3 = 0;
                this.working_key = 0;
                this.chr = 0;
                this.tornevanRng = new AcpRNGenerator();
            }

            if (this.char_pos < 9)
            {
                switch ((int)this.char_pos)
                {
                    case 5: this.m_key1 = in_buf;
                        break;
                    case 6: this.m_key2 = in_buf;
                        break;
                    case 8: this.m_key3 = in_buf;
                        int key = m_key1;
                        key = (key + m_key2) % 256;
                        key = (key - m_key3) % 256;
                        this.tornevanRng.SNetRandomValue = key;
                        this.working_key = (byte)this.tornevanRng.NextSNetRandomValue;
                        break;
                    default: break;
                }
                this.char_pos++;
            }
            else
            {
                if (this.was_escape)
                {
                    end = (byte)0xE5;
                    if (in_buf == end)
                    {
                        this.chr = (byte)TORNEVAN_TEOF;
                    }
                    else
                    {
                        this.chr = (byte)TORNEVAN_TESCAPE;
                    }
                    this.was_escape = false;
                    n++;
                }
                else if (in_buf == TORNEVAN_TESCAPE)
                {
                    this.was_escape = true;
                }
                else
                {
                    this.chr = in_buf;
                    n++;
                }

                if (n != 0)
                {
                    this.chr ^= this.working_key;
                    int rand_chr = this.tornevanRng.NextSNetRandomValue;
                    this.working_key = (byte)((this.working_key + this.chr + rand_chr) % 256);
                    decrypt_buffer[position] = this.chr;
                }
            }
            return (n);
        }
        #endregion
    }
}
