/* Stand-in for CryptoSupport.dll (the vendor's native crypto library, not available here).
   Exports only the functions the program reaches, done with OpenSSL's libcrypto:
   3DES/DES ECB (mode 2) and CBC (mode 1, IV zero when NULL), raw RSA public operation, SHA-1, random bytes. */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <string.h>
#include <openssl/des.h>
#include <openssl/bn.h>
#include <openssl/sha.h>
#include <openssl/rand.h>

static void block(unsigned char *b, DES_key_schedule *k, int nkeys, int encrypt)
{
    DES_cblock in, out;
    memcpy(in, b, 8);
    if (nkeys == 1)
        DES_ecb_encrypt(&in, &out, &k[0], encrypt ? DES_ENCRYPT : DES_DECRYPT);
    else
        DES_ecb3_encrypt(&in, &out, &k[0], &k[1], &k[0], encrypt ? DES_ENCRYPT : DES_DECRYPT);
    memcpy(b, out, 8);
}

static int crypt(unsigned char *data, int len, unsigned char *key, int nkeys, int encrypt, int mode, unsigned char *iv)
{
    DES_key_schedule k[2];
    unsigned char chain[8] = {0}, save[8];
    int i, j;
    if (len <= 0 || len % 8 != 0) return 1;
    for (i = 0; i < nkeys; i++) DES_set_key_unchecked((const_DES_cblock *)(key + 8 * i), &k[i]);
    if (iv) memcpy(chain, iv, 8);
    for (i = 0; i < len; i += 8) {
        unsigned char *b = data + i;
        if (mode == 1 && encrypt) {
            for (j = 0; j < 8; j++) b[j] ^= chain[j];
            block(b, k, nkeys, 1);
            memcpy(chain, b, 8);
        } else if (mode == 1) {
            memcpy(save, b, 8);
            block(b, k, nkeys, 0);
            for (j = 0; j < 8; j++) b[j] ^= chain[j];
            memcpy(chain, save, 8);
        } else {
            block(b, k, nkeys, encrypt);
        }
    }
    return 0;
}

int CS_TripleDesCrypt(unsigned char *data, int len, unsigned char *key, int encrypt, int mode, unsigned char *iv)
{
    return crypt(data, len, key, 2, encrypt, mode, iv);
}

int CS_DesCrypt(unsigned char *data, int len, unsigned char *key, int encrypt, int mode, unsigned char *iv)
{
    return crypt(data, len, key, 1, encrypt, mode, iv);
}

int CS_RSAPublic(unsigned char *data, unsigned short blockSize, unsigned char *modulus, unsigned int e)
{
    BN_CTX *ctx = BN_CTX_new();
    BIGNUM *x = BN_bin2bn(data, blockSize, NULL), *n = BN_bin2bn(modulus, blockSize, NULL), *E = BN_new(), *r = BN_new();
    int rc = 1;
    BN_set_word(E, e);
    if (!BN_is_zero(n) && BN_mod_exp(r, x, E, n, ctx) && BN_bn2binpad(r, data, blockSize) == blockSize) rc = 0;
    BN_free(x); BN_free(n); BN_free(E); BN_free(r); BN_CTX_free(ctx);
    return rc;
}

unsigned char *CS_SHA1(unsigned char *out, unsigned char *src, int len)
{
    return SHA1(src, len, out);
}

int CS_GetRandom(unsigned char *buf, int len)
{
    return RAND_bytes(buf, len) == 1 ? 0 : 1;
}
