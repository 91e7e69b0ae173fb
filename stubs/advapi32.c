/* Stand-in for Windows advapi32.dll (CryptoAPI, Microsoft Base Cryptographic Provider) on Linux:
   the nine functions NativeCryptoAPI declares, doing real MD5 hashing (Debian's libcrypto), the Base
   provider's RC4 key derivation (40-bit key from the hash, 88 zero salt bits) and RC4. */
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#define CALG_MD5 0x8003u
#define CALG_RC4 0x6801u

typedef struct { unsigned char *data; size_t len; } hash_t;
typedef struct { unsigned char key[16]; } key_t_;

int CryptAcquireContext(void **prov, const char *container, const char *provider, unsigned type, unsigned flags)
{
    *prov = malloc(1);
    return *prov != NULL;
}

int CryptReleaseContext(void *prov, unsigned flags) { free(prov); return 1; }

int CryptCreateHash(void *prov, unsigned algid, void *key, unsigned flags, hash_t **hash)
{
    if (algid != CALG_MD5) return 0;
    *hash = calloc(1, sizeof(hash_t));
    return *hash != NULL;
}

int CryptHashData(hash_t *hash, const unsigned char *data, int len, unsigned flags)
{
    unsigned char *grown = realloc(hash->data, hash->len + len);
    if (!grown) return 0;
    memcpy(grown + hash->len, data, len);
    hash->data = grown;
    hash->len += len;
    return 1;
}

int CryptDestroyHash(hash_t *hash) { free(hash->data); free(hash); return 1; }

int CryptDeriveKey(void *prov, unsigned algid, hash_t *hash, unsigned flags, key_t_ **key)
{
    unsigned char md5[16];
    if (algid != CALG_RC4 || !EVP_Digest(hash->data, hash->len, md5, NULL, EVP_md5(), NULL)) return 0;
    *key = calloc(1, sizeof(key_t_));
    if (!*key) return 0;
    memcpy((*key)->key, md5, 5); /* 40-bit key, the other 11 bytes are the zero salt */
    return 1;
}

int CryptDestroyKey(key_t_ *key) { free(key); return 1; }

static void rc4(const key_t_ *key, unsigned char *data, unsigned len)
{
    unsigned char s[256], t;
    unsigned i, j = 0, k;
    for (i = 0; i < 256; i++) s[i] = (unsigned char)i;
    for (i = 0; i < 256; i++) { j = (j + s[i] + key->key[i % 16]) & 255; t = s[i]; s[i] = s[j]; s[j] = t; }
    for (i = j = k = 0; k < len; k++) {
        i = (i + 1) & 255; j = (j + s[i]) & 255;
        t = s[i]; s[i] = s[j]; s[j] = t;
        data[k] ^= s[(s[i] + s[j]) & 255];
    }
}

int CryptEncrypt(key_t_ *key, void *hash, int final, unsigned flags, unsigned char *data, unsigned *len, unsigned buflen)
{
    if (data) rc4(key, data, *len); /* a stream cipher: the output is as long as the input */
    return 1;
}

int CryptDecrypt(key_t_ *key, void *hash, int final, unsigned flags, unsigned char *data, unsigned *len)
{
    rc4(key, data, *len);
    return 1;
}
