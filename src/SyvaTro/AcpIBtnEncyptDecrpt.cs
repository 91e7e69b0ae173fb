using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using AcpUtility;

namespace SyvaTro
{
    /// <summary>
    /// Encrypts and Decrypts password stored in ibutton Read-Only-Memory.
    /// </summary>
    public class AcpIBtnEncyptDecrpt  
    {
        // assembly level authorization checks
        static AcpIBtnEncyptDecrpt()
        {
            // The static constructor runs once, before the first instance is created, so this
            // check happens before any Encrypt or Decrypt call.
            AssemblyValidator.IsCallerAuthorized();
        }

        // Handle to a Cryptography provider
        IntPtr m_hCryptProv = IntPtr.Zero;

        // Used in this context to indicate an MD5 hashing object
        IntPtr m_hHash = IntPtr.Zero;

        // Used in this context to indicate an RC4 symmetric encryption key
        IntPtr m_hKey = IntPtr.Zero;
      
        /// <summary>
        /// Init Crypto Funcionality.
        /// </summary>
        private void Init()
        {
            // Attempt to acquire a handle to the default key container.
            if( !NativeCryptoAPI.CryptAcquireContext(out m_hCryptProv, 
                                  null, NativeCryptoDefs.MSFT_DEFAULT_PROVIDER, 
                                  (uint)ProviderType.RSA_FULL,
                                  (uint)dwFlagAcquireContext.VERIFY) ) 
            {
                throw new System.SystemException("Failed to acquire cryptography handle.");
            }

            // Create a hash object
            if( NativeCryptoAPI.CryptCreateHash(m_hCryptProv, 
                                 NativeCryptoDefs.MD5_ALGORITHM, 
                                 IntPtr.Zero, 0, 
                                 out m_hHash) ) 
            {
                // A cryptographic key is just an MD5 hash of some text,
                // so add the text as data to the hash object
                string pbData = "KEY_TEXT_PLACEHOLDER";

                // The key is the MD5 hash of these ASCII bytes. Changing the text or the encoding
                // changes the derived RC4 key, and data encrypted earlier can no longer be
                // decrypted.
                byte[] rgbName = Encoding.ASCII.GetBytes(pbData);

                // The text must be hashed before CryptDeriveKey is called, because the key is
                // derived from the hash value.
                if( !NativeCryptoAPI.CryptHashData(m_hHash, rgbName, rgbName.Length, 0 ) )
                {
                    throw new System.SystemException("unable to hash data.");
                }

                // With flags 0 the RC4 key length is the provider's default, so the same text
                // gives the same key only with the same provider.
                if( !NativeCryptoAPI.CryptDeriveKey( m_hCryptProv, 
                                      NativeCryptoDefs.RC4_ALGORITHM, 
                                      m_hHash, 
                                      0, 
                                      out m_hKey) ) 
                {
                    throw new SystemException("unable to derive key.");
                }
            }
            else
            {
                throw new System.SystemException("unable to create hash object.");
            }    
        }

        /// <summary>
        /// Endcryts input data.
        /// </summary>
        /// <param name="pDecrypted">Data to be encrypted.</param>
        /// <param name="pEncrypted">Encrypted result.</param>
        public void Encrypt(byte[] pDecrypted, out byte[] pEncrypted)
        {
            // If the length query below fails, the method returns normally with pEncrypted still
            // null.
            pEncrypted = null;

            if (pDecrypted == null)
            {
                throw new System.SystemException("Invalid argument");
            }

            // Each call acquires fresh provider, hash and key handles, and Cleanup releases them
            // at the end, so calls do not share native state.
            Init();

            uint dwLength = (uint) pDecrypted.Length;
            // dwBufLen starts as the plaintext length. The first CryptEncrypt call with a null
            // buffer replaces it with the required size. RC4 is a stream cipher, so 16 bytes in
            // needs 16 bytes out.
            uint dwBufLen = dwLength;            

            // Call CryptEncrypt to get the length of the buffer needed for the encrypted data
            if( NativeCryptoAPI.CryptEncrypt(m_hKey, IntPtr.Zero, true, 0, null, ref dwBufLen, 0) ) 
            {
                // Allocate enough data for the encrypted data, and copy the original data into it
                pEncrypted = new byte[dwBufLen];
                // CryptEncrypt works in place, so the plaintext is copied into the output buffer
                // and overwritten there.
                Array.Copy(pDecrypted, 0, pEncrypted, 0, pDecrypted.Length);

                // Do the actual encryption; because this is the final (and only) part of the encrypted 
                // data, the Final parameter is TRUE - pbData returns the encrypted data, dwLength returns
                // the length of the encrypted data
                if( !NativeCryptoAPI.CryptEncrypt(m_hKey, IntPtr.Zero, true, 0, pEncrypted, ref dwLength, dwLength) ) 
                {
                    throw new System.SystemException("CryptEncrypt failed");
                }
            }
          
            // The key and hash handles are released before the provider context they were created
            // from.
            Cleanup();
        }
        /// <summary>
        /// Decrypts Input data. Uses MD5 to generate the vector.
        /// </summary>
        /// <param name="pEncrypted">Encrypted input data.</param>
        /// <param name="pDecrypted">Decrypted output data.</param>
        public void Decrypt(byte[] pEncrypted, out byte[] pDecrypted)
        {
            pDecrypted = null;

            if (pEncrypted == null)
            {
                throw new System.SystemException("Invalid argument");
            }

            Init();

            // RC4 decrypts in place, and dwLength returns the plaintext length, which equals the
            // ciphertext length.
            uint dwLength = (uint)pEncrypted.Length;
            uint dwBufLen = dwLength;

            // Allocate enough data for the encrypted data, and copy the original data into it
            byte[] pEncryptedWork = new byte[dwBufLen];
            // Decrypting a copy keeps the caller's pEncrypted array unchanged.
            Array.Copy(pEncrypted, 0, pEncryptedWork, 0, pEncrypted.Length);

            // Do the decryption
            if( NativeCryptoAPI.CryptDecrypt(m_hKey, IntPtr.Zero, true, 0, pEncryptedWork, ref dwLength) ) 
            {
                // Allocate enough data for the decrypted data, and copy the original data into it
                pDecrypted = new byte[dwLength];
                // After the call, dwLength holds the decrypted byte count, so only that many bytes
                // are returned.
                Array.Copy(pEncryptedWork, 0, pDecrypted, 0, dwLength);
            } 
            else 
            {
                throw new System.SystemException("CryptDecrypt failed");
            }
         
            Cleanup();        
        }

        /// <summary>
        /// Releases Native resources used by this API.
        /// </summary>
        private void Cleanup()
        {
            // Each handle is reset to zero after release, so Cleanup can run twice and the next
            // Init starts from empty handles.
            if( m_hKey != IntPtr.Zero ) 
            {
                NativeCryptoAPI.CryptDestroyKey(m_hKey);
                m_hKey = IntPtr.Zero;
            }
            if( m_hHash != IntPtr.Zero ) 
            {
                NativeCryptoAPI.CryptDestroyHash(m_hHash);
                m_hHash = IntPtr.Zero;
            }
            if( m_hCryptProv != IntPtr.Zero ) 
            {
                NativeCryptoAPI.CryptReleaseContext(m_hCryptProv, 0);            
                m_hCryptProv = IntPtr.Zero;
            }
        }
    }
}
