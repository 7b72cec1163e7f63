/*
 * A small working replacement for the CA library JSZY_CATool.dll (not the product): the exports
 * that src/CAToolHelper.cs calls, working on the token folder of token.h with OpenSSL. RSA
 * certificates and keys, SM4 for the symmetric parts. An encrypted file is
 * [int32 LE magic][int32 LE n][n bytes: the file's SM4 key, RSA PKCS#1 v1.5 wrapped][IV][SM4-CBC].
 */
#include "token.h"
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/rsa.h>

#define CATOOL_VERSION "1.0.0.1"
#define MAGIC_FILE 0x31544731u
#define MAGIC_SESSION 0x31544732u
#define MAGIC_JTT 0x31544733u
#define MAGIC_TBR 0x31544734u

static int cert_type = 1;
static char last_session_key[1024];

/* s (len bytes) and a NUL into out of cap bytes; 1 when it fits. */
static int put(unsigned char *out, size_t cap, const void *s, size_t len)
{
    if (out == NULL || len + 1 > cap)
        return 0;
    memcpy(out, s, len);
    out[len] = 0;
    return 1;
}

static int b64enc(const unsigned char *in, size_t len, unsigned char *out, size_t cap)
{
    if (out == NULL || 4 * ((len + 2) / 3) + 1 > cap)
        return 0;
    EVP_EncodeBlock(out, in, (int)len);
    return 1;
}

/* Base64 (white space ignored) to malloc'd bytes; NULL when malformed. */
static unsigned char *b64dec(const char *in, long *len)
{
    size_t n = 0, i;
    char *tmp = in ? malloc(strlen(in) + 1) : NULL;
    unsigned char *out = tmp ? malloc(strlen(in) / 4 * 3 + 1) : NULL;
    int m = -1;
    if (out != NULL)
    {
        for (i = 0; in[i]; i++)
            if (in[i] != ' ' && in[i] != '\t' && in[i] != '\r' && in[i] != '\n')
                tmp[n++] = in[i];
        tmp[n] = 0;
        if (n % 4 == 0 && (m = EVP_DecodeBlock(out, (unsigned char *)tmp, (int)n)) >= 0)
            for (i = n; i > 0 && i + 2 > n && tmp[i - 1] == '='; i--)
                m--;
    }
    free(tmp);
    if (m < 0)
    {
        free(out);
        return NULL;
    }
    *len = m;
    return out;
}

/* rel = containers/<first container>/file; 0 on success. */
static int container_rel(char *rel, size_t n, const char *file)
{
    char path[4096];
    DIR *d;
    struct dirent *e;
    int rv = -1;
    if (token_path(path, sizeof path, "containers") != 0 || (d = opendir(path)) == NULL)
        return -1;
    while ((e = readdir(d)) != NULL)
    {
        if (e->d_name[0] != '.')
        {
            rv = (size_t)snprintf(rel, n, "containers/%s/%s", e->d_name, file) < n ? 0 : -1;
            break;
        }
    }
    closedir(d);
    return rv;
}

static X509 *my_cert(int sign)
{
    char rel[1024];
    if (container_rel(rel, sizeof rel, sign ? "sign.crt" : "enc.crt") != 0)
        return NULL;
    return token_cert(rel);
}

static EVP_PKEY *my_key(int sign)
{
    char rel[1024];
    if (container_rel(rel, sizeof rel, sign ? "sign.key" : "enc.key") != 0)
        return NULL;
    return token_key(rel);
}

/* A certificate from Base64 DER text. */
static X509 *b64_cert(const char *s)
{
    long len;
    unsigned char *der = b64dec(s, &len);
    return der_cert(der, len);
}

/* A certificate file, DER or PEM. */
static X509 *file_cert(const char *path)
{
    BIO *bio = BIO_new_file(path, "rb");
    X509 *cert = bio ? d2i_X509_bio(bio, NULL) : NULL;
    if (bio != NULL && cert == NULL && BIO_reset(bio) == 0)
        cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
    BIO_free(bio);
    return cert;
}

/* RSA PKCS#1 v1.5 encryption (enc) with a public key or decryption with a private key. */
static int rsa_crypt(EVP_PKEY *key, int enc, const unsigned char *in, size_t inlen,
                     unsigned char *out, size_t *outlen)
{
    EVP_PKEY_CTX *ctx = key ? EVP_PKEY_CTX_new(key, NULL) : NULL;
    int ok = ctx != NULL && (enc ? EVP_PKEY_encrypt_init(ctx) : EVP_PKEY_decrypt_init(ctx)) > 0
        && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0
        && (enc ? EVP_PKEY_encrypt(ctx, out, outlen, in, inlen)
                : EVP_PKEY_decrypt(ctx, out, outlen, in, inlen)) > 0;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

/* The token's session key, SM4-ECB without padding over len bytes (a multiple of 16). */
static int sm4_ecb(int enc, const unsigned char *in, int len, unsigned char *out)
{
    char hex[64];
    unsigned char key[16];
    size_t klen = 0;
    int n1 = 0, n2 = 0, ok;
    EVP_CIPHER_CTX *ctx;
    if (len % 16 != 0 || token_text("sessionkey", hex, sizeof hex) != 0
        || !OPENSSL_hexstr2buf_ex(key, sizeof key, &klen, hex, '\0') || klen != 16)
        return 0;
    ctx = EVP_CIPHER_CTX_new();
    ok = ctx != NULL && EVP_CipherInit_ex(ctx, EVP_sm4_ecb(), NULL, key, NULL, enc)
        && EVP_CIPHER_CTX_set_padding(ctx, 0) && EVP_CipherUpdate(ctx, out, &n1, in, len)
        && EVP_CipherFinal_ex(ctx, out + n1, &n2) && n1 + n2 == len;
    EVP_CIPHER_CTX_free(ctx);
    OPENSSL_cleanse(key, sizeof key);
    return ok;
}

/* SM4-CBC with PKCS#7 padding from in to out. */
static int sm4_cbc_stream(int enc, const unsigned char key[16], const unsigned char iv[16],
                          FILE *in, FILE *out)
{
    unsigned char buf[16384], res[16384 + 16];
    size_t n;
    int m, ok;
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    ok = ctx != NULL && EVP_CipherInit_ex(ctx, EVP_sm4_cbc(), NULL, key, iv, enc);
    while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0)
        ok = EVP_CipherUpdate(ctx, res, &m, buf, (int)n) && fwrite(res, 1, m, out) == (size_t)m;
    ok = ok && !ferror(in) && EVP_CipherFinal_ex(ctx, res, &m)
        && fwrite(res, 1, m, out) == (size_t)m;
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

/* Closes the files and frees cert; on failure removes dst. Returns ok. */
static int finish(int ok, FILE *in, FILE *out, const char *dst, X509 *cert)
{
    if (in != NULL)
        fclose(in);
    if (out != NULL && fclose(out) != 0)
        ok = 0;
    if (!ok && out != NULL)
        remove(dst);
    X509_free(cert);
    return ok;
}

static uint32_t get_le32(const unsigned char *p)
{
    return p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Encrypts src into dst for cert (taken over); keyb64, when given, gets the wrapped key
 * in Base64. */
static int encrypt_file(const char *src, const char *dst, X509 *cert, uint32_t magic,
                        char *keyb64, size_t cap)
{
    unsigned char key[16], iv[16], head[8], wrapped[1024];
    size_t wlen = sizeof wrapped;
    FILE *in = NULL, *out = NULL;
    int ok = token_dir() != NULL && cert != NULL && src != NULL && dst != NULL
        && (in = fopen(src, "rb")) != NULL
        && RAND_bytes(key, sizeof key) == 1 && RAND_bytes(iv, sizeof iv) == 1
        && rsa_crypt(X509_get0_pubkey(cert), 1, key, sizeof key, wrapped, &wlen)
        && (keyb64 == NULL || b64enc(wrapped, wlen, (unsigned char *)keyb64, cap))
        && (out = fopen(dst, "wb")) != NULL;
    if (ok)
    {
        put_le32(head, magic);
        put_le32(head + 4, (uint32_t)wlen);
        ok = fwrite(head, 1, 8, out) == 8 && fwrite(wrapped, 1, wlen, out) == wlen
            && fwrite(iv, 1, 16, out) == 16 && sm4_cbc_stream(1, key, iv, in, out);
    }
    OPENSSL_cleanse(key, sizeof key);
    return finish(ok, in, out, dst, cert);
}

/* Decrypts the encrypted file src into dst. The SM4 key is sym_b64 (Base64 of the plain key) when
 * given, else wrapped_b64 (Base64 of a wrapped key) or else the file's own wrapped key, unwrapped
 * with the token's encryption key. */
static int decrypt_file(const char *src, const char *dst, const char *wrapped_b64,
                        const char *sym_b64)
{
    unsigned char head[8], wrapped[1024], key[1024], iv[16], *given = NULL;
    size_t klen = sizeof key;
    uint32_t magic = 0, n = 0;
    long glen = 0;
    EVP_PKEY *pk = NULL;
    FILE *in = NULL, *out = NULL;
    int ok = token_dir() != NULL && src != NULL && dst != NULL && (in = fopen(src, "rb")) != NULL
        && fread(head, 1, 8, in) == 8;
    if (ok)
    {
        magic = get_le32(head);
        n = get_le32(head + 4);
    }
    ok = ok && magic >= MAGIC_FILE && magic <= MAGIC_TBR && n > 0 && n <= sizeof wrapped
        && fread(wrapped, 1, n, in) == n && fread(iv, 1, 16, in) == 16;
    if (ok && sym_b64 != NULL)
    {
        ok = (given = b64dec(sym_b64, &glen)) != NULL && glen == 16;
        if (ok)
            memcpy(key, given, 16);
        klen = 16;
    }
    else if (ok)
    {
        if (wrapped_b64 != NULL)
        {
            ok = (given = b64dec(wrapped_b64, &glen)) != NULL && glen > 0
                && (size_t)glen <= sizeof wrapped;
            if (ok)
                memcpy(wrapped, given, n = (uint32_t)glen);
        }
        ok = ok && (pk = my_key(0)) != NULL && rsa_crypt(pk, 0, wrapped, n, key, &klen)
            && klen == 16;
    }
    ok = ok && (out = fopen(dst, "wb")) != NULL && sm4_cbc_stream(0, key, iv, in, out);
    OPENSSL_cleanse(key, sizeof key);
    EVP_PKEY_free(pk);
    free(given);
    return finish(ok, in, out, dst, NULL);
}

/* The serial number as a BSTR the way Mono frees it: 4-byte byte length, UTF-16LE, 0 unit. */
char *JSZY_GetKeySN(void)
{
    char sn[256], *ip = sn, *op;
    size_t inl, outl;
    unsigned char *b;
    uint32_t blen;
    iconv_t cd;
    if (token_text("sn", sn, sizeof sn) != 0)
        return NULL;
    inl = strlen(sn);
    outl = 2 * inl;
    if ((b = malloc(4 + 2 * inl + 2)) == NULL)
        return NULL;
    op = (char *)b + 4;
    cd = iconv_open("UTF-16LE", "UTF-8");
    if (cd == (iconv_t)-1 || iconv(cd, &ip, &inl, &op, &outl) == (size_t)-1)
        op = (char *)b + 4;
    if (cd != (iconv_t)-1)
        iconv_close(cd);
    blen = (uint32_t)(op - (char *)b - 4);
    memcpy(b, &blen, 4);
    op[0] = op[1] = 0;
    return (char *)b + 4;
}

void GGZY_SetCertType(int nCertType)
{
    cert_type = nCertType;
}

int JSZY_ParseCert(const char *sCert, int nType, unsigned char *out)
{
    size_t cap = 5000;
    X509 *cert;
    BIO *bio = NULL;
    BIGNUM *bn = NULL;
    char *s = NULL;
    unsigned char *der = NULL, *utf8 = NULL;
    X509_NAME *name;
    long len;
    int ok = 0, i;
    if (token_dir() == NULL)
        return 0;
    cert = sCert == NULL || *sCert == 0 ? my_cert(cert_type == 0) : file_cert(sCert);
    if (cert == NULL)
        return 0;
    name = X509_get_subject_name(cert);
    if (nType == 1 && (bio = BIO_new(BIO_s_mem())) != NULL
        && X509_NAME_print_ex(bio, name, 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB) >= 0)
    {
        len = BIO_get_mem_data(bio, &s);
        ok = put(out, cap, s, len);
    }
    else if (nType == 2 && (bn = ASN1_INTEGER_to_BN(X509_get0_serialNumber(cert), NULL)) != NULL
             && (s = BN_bn2hex(bn)) != NULL)
    {
        ok = put(out, cap, s, strlen(s));
        OPENSSL_free(s);
    }
    else if (nType == 3 && (i = X509_NAME_get_index_by_NID(name, NID_commonName, -1)) >= 0
             && (len = ASN1_STRING_to_UTF8(&utf8, X509_NAME_ENTRY_get_data(
                     X509_NAME_get_entry(name, i)))) >= 0)
    {
        ok = put(out, cap, utf8, len);
        OPENSSL_free(utf8);
    }
    else if (nType == 7 && (len = i2d_X509(cert, &der)) > 0)
    {
        ok = b64enc(der, len, out, cap);
        OPENSSL_free(der);
    }
    BIO_free(bio);
    BN_free(bn);
    X509_free(cert);
    return ok;
}

int JSZY_EncryptSessionKey(const char *sData, const char *sCert, unsigned char *out)
{
    unsigned char buf[4096];
    size_t len = sData ? strlen(sData) : 0, olen = sizeof buf;
    X509 *cert;
    int ok = 0;
    if (token_dir() == NULL || sData == NULL)
        return 0;
    if (sCert != NULL && *sCert != 0)
    {
        cert = b64_cert(sCert);
        ok = cert != NULL && rsa_crypt(X509_get0_pubkey(cert), 1, (const unsigned char *)sData,
                                       len, buf, &olen)
            && b64enc(buf, olen, out, 5000);
        X509_free(cert);
    }
    else
    {
        ok = len <= sizeof buf && sm4_ecb(1, (const unsigned char *)sData, (int)len, buf)
            && b64enc(buf, len, out, 5000);
    }
    OPENSSL_cleanse(buf, sizeof buf);
    return ok;
}

int JSZY_DecryptSessionKey(const char *sEncryptkey, unsigned char *out)
{
    long len;
    unsigned char *data = token_dir() ? b64dec(sEncryptkey, &len) : NULL;
    int ok = data != NULL && len < 5000 && sm4_ecb(0, data, (int)len, data)
        && put(out, 5000, data, len);
    if (data != NULL)
        OPENSSL_cleanse(data, len);
    free(data);
    return ok;
}

int JSZY_PKCS1(const char *sData, unsigned char *outCert, unsigned char *outSig)
{
    X509 *cert = token_dir() && sData ? my_cert(1) : NULL;
    EVP_PKEY *key = cert ? my_key(1) : NULL;
    EVP_MD_CTX *md = key ? EVP_MD_CTX_new() : NULL;
    unsigned char *der = NULL, sig[1024];
    size_t slen = sizeof sig;
    int len, ok;
    ok = md != NULL && (len = i2d_X509(cert, &der)) > 0 && b64enc(der, len, outCert, 5000)
        && EVP_DigestSignInit(md, NULL, EVP_sha1(), NULL, key) > 0
        && EVP_DigestSign(md, sig, &slen, (const unsigned char *)sData, strlen(sData)) > 0
        && b64enc(sig, slen, outSig, 5000);
    OPENSSL_free(der);
    EVP_MD_CTX_free(md);
    EVP_PKEY_free(key);
    X509_free(cert);
    return ok;
}

int JSZY_IsNeedUpdateAssitant(unsigned char *sVersion)
{
    return token_dir() != NULL && put(sVersion, 20, CATOOL_VERSION, strlen(CATOOL_VERSION));
}

int JSZY_EncryptFile(const char *src, const char *dst)
{
    return encrypt_file(src, dst, my_cert(0), MAGIC_FILE, NULL, 0);
}

int JSZY_DecryptFile(const char *src, const char *dst)
{
    return decrypt_file(src, dst, NULL, NULL);
}

int JSZY_EncryptFileBySessionKey(const char *src, const char *dst)
{
    char b64[sizeof last_session_key];
    if (!encrypt_file(src, dst, my_cert(0), MAGIC_SESSION, b64, sizeof b64))
        return 0;
    strcpy(last_session_key, b64);
    return 1;
}

void JSZY_GetSessionKey(unsigned char *out)
{
    put(out, 5000, last_session_key, strlen(last_session_key));
}

int JSZY_EncryptFileByJTT(const char *src, const char *dst)
{
    return encrypt_file(src, dst, my_cert(0), MAGIC_JTT, NULL, 0);
}

int JSZY_DecryptFileByJTT(const char *src, const char *dst, const char *sSessionKey)
{
    return sSessionKey != NULL && decrypt_file(src, dst, sSessionKey, NULL);
}

int JSZY_EncryptFileByTbrDevCert(const char *src, const char *dst, const char *sCert)
{
    return encrypt_file(src, dst, sCert ? b64_cert(sCert) : NULL, MAGIC_TBR, NULL, 0);
}

int JSZY_DecryptFileByTbrCert(const char *src, const char *dst)
{
    return decrypt_file(src, dst, NULL, NULL);
}

int JSZY_SymmetricDecryptFile(const char *src, const char *dst, const char *sKey)
{
    return sKey != NULL && decrypt_file(src, dst, NULL, sKey);
}
