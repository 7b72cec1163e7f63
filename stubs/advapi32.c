/*
 * A plain stand-in for advapi32's CryptoAPI and the USB key's CSP (not the product), for running
 * SyteTro under Mono on Linux. Only the calls Pkcs10Helper and Pkcs1Helper make are here.
 * Containers are folders csp/<name>/ in the token folder (see token.h); the exchange and signing
 * keys are PEM files exch.key and sign.key there. Handles are pointers to the structs below.
 * Failures return 0 with the Win32 error code in errno (Mono's GetLastWin32Error reads it).
 */
#include "token.h"
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/core_names.h>
#include <openssl/rsa.h>

#define NTE_BAD_KEYSET 0x80090016u
#define NTE_EXISTS 0x8000900Fu
#define NTE_NO_KEY 0x8009000Du
#define NTE_BAD_ALGID 0x80090008u
#define NTE_BAD_TYPE 0x8009000Au
#define NTE_FAIL 0x80090020u
#define ERROR_MORE_DATA 234u
#define ERROR_INVALID_PARAMETER 87u

#define CRYPT_NEWKEYSET 8u
#define AT_KEYEXCHANGE 1u
#define AT_SIGNATURE 2u
#define CALG_SM2_KEYX 0xBE00u
#define CALG_SM2_SIGN 0x3E00u
#define CALG_SHA1 0x8004u
#define CALG_SM3 0x800Fu
#define PUBLICKEYBLOB 6u

typedef struct
{
    char dir[512];              /* "csp/<container>" inside the token folder */
} Prov;

typedef struct
{
    uint32_t spec;              /* AT_KEYEXCHANGE or AT_SIGNATURE */
    EVP_PKEY *key;
} Key;

typedef struct
{
    Prov *prov;
    uint32_t algid;
    unsigned char *data;
    size_t len;
} Hash;

static int fail(uint32_t code)
{
    errno = (int)code;
    return 0;
}

/* The slot file of a container, relative to the token folder; 0 on success. */
static int slot_file(const Prov *prov, uint32_t spec, char *out, size_t n)
{
    if (spec != AT_KEYEXCHANGE && spec != AT_SIGNATURE)
        return -1;
    return (size_t)snprintf(out, n, "%s/%s", prov->dir,
                            spec == AT_KEYEXCHANGE ? "exch.key" : "sign.key") < n ? 0 : -1;
}

static Key *new_key(uint32_t spec, EVP_PKEY *pkey)
{
    Key *key = malloc(sizeof *key);
    if (key == NULL)
    {
        EVP_PKEY_free(pkey);
        return NULL;
    }
    key->spec = spec;
    key->key = pkey;
    return key;
}

static void reverse(unsigned char *p, size_t n)
{
    size_t i;
    unsigned char t;
    for (i = 0; i < n / 2; i++)
    {
        t = p[i];
        p[i] = p[n - 1 - i];
        p[n - 1 - i] = t;
    }
}

int CryptAcquireContext(void **phProv, const char *container, const char *provider,
                        uint32_t provType, uint32_t flags)
{
    char rel[512], path[4096];
    struct stat st;
    Prov *prov;
    (void)provider;
    (void)provType;
    if (phProv == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (token_dir() == NULL || container == NULL || *container == 0
        || strchr(container, '/') != NULL || strcmp(container, ".") == 0
        || strcmp(container, "..") == 0
        || (size_t)snprintf(rel, sizeof rel, "csp/%s", container) >= sizeof rel
        || token_path(path, sizeof path, rel) != 0)
        return fail(NTE_BAD_KEYSET);
    if (flags & CRYPT_NEWKEYSET)
    {
        char top[4096];
        if (token_path(top, sizeof top, "csp") != 0)
            return fail(NTE_BAD_KEYSET);
        mkdir(top, 0700);
        if (mkdir(path, 0700) != 0)
            return fail(errno == EEXIST ? NTE_EXISTS : NTE_BAD_KEYSET);
    }
    else if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return fail(NTE_BAD_KEYSET);
    if ((prov = malloc(sizeof *prov)) == NULL)
        return fail(NTE_FAIL);
    strcpy(prov->dir, rel);
    *phProv = prov;
    return 1;
}

int CryptAcquireContextA(void **phProv, const char *container, const char *provider,
                         uint32_t provType, uint32_t flags)
{
    return CryptAcquireContext(phProv, container, provider, provType, flags);
}

int CryptGenKey(void *hProv, uint32_t algid, uint32_t flags, void **phKey)
{
    Prov *prov = hProv;
    char rel[600];
    uint32_t spec, bits;
    EVP_PKEY *pkey;
    Key *key;
    if (prov == NULL || phKey == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (algid == AT_KEYEXCHANGE || algid == AT_SIGNATURE)
    {
        spec = algid;
        bits = flags >> 16;
        if (bits == 0)
            bits = 1024;
        pkey = EVP_PKEY_Q_keygen(NULL, NULL, "RSA", (size_t)bits);
    }
    else if (algid == CALG_SM2_KEYX || algid == CALG_SM2_SIGN)
    {
        spec = algid == CALG_SM2_KEYX ? AT_KEYEXCHANGE : AT_SIGNATURE;
        pkey = sm2_generate();
    }
    else
        return fail(NTE_BAD_ALGID);
    if (pkey == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (slot_file(prov, spec, rel, sizeof rel) != 0 || token_save_key(rel, pkey) != 0)
    {
        EVP_PKEY_free(pkey);
        return fail(NTE_FAIL);
    }
    if ((key = new_key(spec, pkey)) == NULL)
        return fail(NTE_FAIL);
    *phKey = key;
    return 1;
}

int CryptGetUserKey(void *hProv, uint32_t keySpec, void **phKey)
{
    char rel[600];
    EVP_PKEY *pkey;
    Key *key;
    if (hProv == NULL || phKey == NULL || slot_file(hProv, keySpec, rel, sizeof rel) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    if ((pkey = token_key(rel)) == NULL)
        return fail(NTE_NO_KEY);
    if ((key = new_key(keySpec, pkey)) == NULL)
        return fail(NTE_FAIL);
    *phKey = key;
    return 1;
}

int CryptExportKey(void *hKey, void *hExpKey, uint32_t blobType, uint32_t flags,
                   unsigned char *pbData, uint32_t *pdwDataLen)
{
    Key *key = hKey;
    int rsa;
    uint32_t bits = 0, need;
    BIGNUM *n = NULL, *e = NULL;
    unsigned char x[32], y[32];
    int ok = 0;
    (void)hExpKey;
    (void)flags;
    if (key == NULL || pdwDataLen == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (blobType != PUBLICKEYBLOB)
        return fail(NTE_BAD_TYPE);
    rsa = EVP_PKEY_is_a(key->key, "RSA");
    if (rsa)
    {
        bits = (uint32_t)EVP_PKEY_get_bits(key->key);
        need = 20 + bits / 8;
    }
    else
        need = 140;
    if (pbData == NULL || *pdwDataLen < need)
    {
        ok = pbData == NULL;
        *pdwDataLen = need;
        return ok ? 1 : fail(ERROR_MORE_DATA);
    }
    memset(pbData, 0, need);
    pbData[0] = PUBLICKEYBLOB;
    pbData[1] = 2;
    if (rsa)
    {
        put_le32(pbData + 4, key->spec == AT_KEYEXCHANGE ? 0xA400u : 0x2400u);
        put_le32(pbData + 8, 0x31415352u);
        put_le32(pbData + 12, bits);
        if (EVP_PKEY_get_bn_param(key->key, OSSL_PKEY_PARAM_RSA_N, &n)
            && EVP_PKEY_get_bn_param(key->key, OSSL_PKEY_PARAM_RSA_E, &e)
            && BN_bn2lebinpad(n, pbData + 20, (int)(bits / 8)) == (int)(bits / 8))
        {
            put_le32(pbData + 16, (uint32_t)BN_get_word(e));
            ok = 1;
        }
        BN_free(n);
        BN_free(e);
    }
    else
    {
        put_le32(pbData + 4, key->spec == AT_KEYEXCHANGE ? CALG_SM2_KEYX : CALG_SM2_SIGN);
        put_le32(pbData + 8, 256);
        if (sm2_public_xy(key->key, x, y) == 0)
        {
            reverse(x, 32);
            reverse(y, 32);
            memcpy(pbData + 12, x, 32);
            memcpy(pbData + 76, y, 32);
            ok = 1;
        }
    }
    if (!ok)
        return fail(NTE_FAIL);
    *pdwDataLen = need;
    return 1;
}

int CryptCreateHash(void *hProv, uint32_t algid, void *hKey, uint32_t flags, void **phHash)
{
    Hash *hash;
    (void)hKey;
    (void)flags;
    if (hProv == NULL || phHash == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (algid != CALG_SHA1 && algid != CALG_SM3)
        return fail(NTE_BAD_ALGID);
    if ((hash = calloc(1, sizeof *hash)) == NULL)
        return fail(NTE_FAIL);
    hash->prov = hProv;
    hash->algid = algid;
    *phHash = hash;
    return 1;
}

int CryptHashData(void *hHash, const unsigned char *data, int32_t len, int32_t flags)
{
    Hash *hash = hHash;
    unsigned char *p;
    (void)flags;
    if (hash == NULL || len < 0 || (data == NULL && len > 0))
        return fail(ERROR_INVALID_PARAMETER);
    if (len == 0)
        return 1;
    if ((p = realloc(hash->data, hash->len + (size_t)len)) == NULL)
        return fail(NTE_FAIL);
    memcpy(p + hash->len, data, (size_t)len);
    hash->data = p;
    hash->len += (size_t)len;
    return 1;
}

/* RSA: PKCS#1 v1.5 over DigestInfo(digest of the data), built here since OpenSSL 3.0 does not
 * pair RSA with SM3; big-endian, size bytes. */
static int sign_rsa(EVP_PKEY *pkey, uint32_t algid, const unsigned char *data, size_t len,
                    unsigned char *sig, size_t size)
{
    static const unsigned char sha1_prefix[] =
    {
        0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14
    };
    static const unsigned char sm3_prefix[] =
    {
        0x30, 0x30, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x81, 0x1c, 0xcf, 0x55, 0x01, 0x83, 0x11,
        0x05, 0x00, 0x04, 0x20
    };
    const unsigned char *prefix = algid == CALG_SM3 ? sm3_prefix : sha1_prefix;
    size_t plen = algid == CALG_SM3 ? sizeof sm3_prefix : sizeof sha1_prefix;
    unsigned char info[64];
    unsigned int dlen = 0;
    EVP_PKEY_CTX *ctx = NULL;
    int rv = -1;
    memcpy(info, prefix, plen);
    if (EVP_Digest(data, len, info + plen, &dlen, algid == CALG_SM3 ? EVP_sm3() : EVP_sha1(), NULL)
        && (ctx = EVP_PKEY_CTX_new(pkey, NULL)) != NULL
        && EVP_PKEY_sign_init(ctx) > 0
        && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
        && EVP_PKEY_sign(ctx, sig, &size, info, plen + dlen) > 0)
        rv = 0;
    EVP_PKEY_CTX_free(ctx);
    return rv;
}

/* SM2: e = SM3(Z || data) with the default ID; r and s big-endian, 32 bytes each. */
static int sign_sm2(EVP_PKEY *pkey, const unsigned char *data, size_t len, unsigned char r[32],
                    unsigned char s[32])
{
    unsigned char x[32], y[32], z[32], e[32];
    unsigned int elen = 32;
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    int rv = -1;
    if (md && sm2_public_xy(pkey, x, y) == 0
        && sm2_z(x, y, "1234567812345678", 16, z) == 0
        && EVP_DigestInit_ex(md, EVP_sm3(), NULL) && EVP_DigestUpdate(md, z, 32)
        && EVP_DigestUpdate(md, data, len) && EVP_DigestFinal_ex(md, e, &elen)
        && sm2_sign_digest(pkey, e, r, s) == 0)
        rv = 0;
    EVP_MD_CTX_free(md);
    return rv;
}

int CryptSignHash(void *hHash, uint32_t keySpec, const char *desc, uint32_t flags,
                  unsigned char *sig, uint32_t *len)
{
    Hash *hash = hHash;
    char rel[600];
    EVP_PKEY *pkey;
    int rsa, ok;
    uint32_t need;
    (void)desc;
    (void)flags;
    if (hash == NULL || len == NULL || slot_file(hash->prov, keySpec, rel, sizeof rel) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    if ((pkey = token_key(rel)) == NULL)
        return fail(NTE_NO_KEY);
    rsa = EVP_PKEY_is_a(pkey, "RSA");
    need = rsa ? (uint32_t)EVP_PKEY_get_size(pkey) : 64;
    if (sig == NULL || *len < need)
    {
        ok = sig == NULL;
        *len = need;
        EVP_PKEY_free(pkey);
        return ok ? 1 : fail(ERROR_MORE_DATA);
    }
    if (rsa)
    {
        ok = sign_rsa(pkey, hash->algid, hash->data, hash->len, sig, need) == 0;
        if (ok)
            reverse(sig, need);
    }
    else
    {
        ok = sign_sm2(pkey, hash->data, hash->len, sig, sig + 32) == 0;
        if (ok)
        {
            reverse(sig, 32);
            reverse(sig + 32, 32);
        }
    }
    EVP_PKEY_free(pkey);
    if (!ok)
        return fail(NTE_FAIL);
    *len = need;
    return 1;
}

int CryptSignHashA(void *hHash, uint32_t keySpec, const char *desc, uint32_t flags,
                   unsigned char *sig, uint32_t *len)
{
    return CryptSignHash(hHash, keySpec, desc, flags, sig, len);
}

int CryptDestroyHash(void *hHash)
{
    Hash *hash = hHash;
    if (hash != NULL)
        free(hash->data);
    free(hash);
    return 1;
}

int CryptDestroyKey(void *hKey)
{
    Key *key = hKey;
    if (key != NULL)
        EVP_PKEY_free(key->key);
    free(key);
    return 1;
}

int CryptReleaseContext(void *hProv, int32_t flags)
{
    (void)flags;
    free(hProv);
    return 1;
}
