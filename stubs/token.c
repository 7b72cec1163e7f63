/*
 * Shared by the stand-ins in this folder (not part of any product): see token.h.
 */
#include "token.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/pem.h>

const char *token_dir(void)
{
    const char *dir = getenv("SYTETRO_TOKEN");
    struct stat st;
    if (dir == NULL || *dir == 0 || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return NULL;
    return dir;
}

int token_path(char *out, size_t n, const char *rel)
{
    const char *dir = token_dir();
    if (dir == NULL)
        return -1;
    return (size_t)snprintf(out, n, "%s/%s", dir, rel) < n ? 0 : -1;
}

unsigned char *token_read(const char *rel, long *len)
{
    char path[4096];
    FILE *f;
    unsigned char *buf;
    long n;
    if (token_path(path, sizeof path, rel) != 0 || (f = fopen(path, "rb")) == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    if (buf != NULL && (long)fread(buf, 1, n, f) == n)
    {
        buf[n] = 0;
        if (len != NULL)
            *len = n;
    }
    else
    {
        free(buf);
        buf = NULL;
    }
    fclose(f);
    return buf;
}

int token_text(const char *rel, char *out, size_t n)
{
    long len;
    unsigned char *buf = token_read(rel, &len);
    if (buf == NULL || (size_t)len >= n)
    {
        free(buf);
        return -1;
    }
    while (len > 0 && (buf[len - 1] == '\n' || buf[len - 1] == '\r' || buf[len - 1] == ' '))
        len--;
    memcpy(out, buf, len);
    out[len] = 0;
    free(buf);
    return 0;
}

int token_write(const char *rel, const void *data, long len)
{
    char path[4096];
    char *slash;
    FILE *f;
    int ok;
    if (token_path(path, sizeof path, rel) != 0)
        return -1;
    for (slash = strchr(path + strlen(token_dir()) + 1, '/'); slash; slash = strchr(slash + 1, '/'))
    {
        *slash = 0;
        mkdir(path, 0700);
        *slash = '/';
    }
    if ((f = fopen(path, "wb")) == NULL)
        return -1;
    ok = (long)fwrite(data, 1, len, f) == len;
    return fclose(f) == 0 && ok ? 0 : -1;
}

EVP_PKEY *token_key(const char *rel)
{
    char path[4096];
    FILE *f;
    EVP_PKEY *key;
    if (token_path(path, sizeof path, rel) != 0 || (f = fopen(path, "r")) == NULL)
        return NULL;
    key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    return key;
}

int token_save_key(const char *rel, EVP_PKEY *key)
{
    BIO *bio = BIO_new(BIO_s_mem());
    char *data;
    long len;
    int rv = -1;
    if (bio != NULL && PEM_write_bio_PrivateKey(bio, key, NULL, NULL, 0, NULL, NULL))
    {
        len = BIO_get_mem_data(bio, &data);
        rv = token_write(rel, data, len);
    }
    BIO_free(bio);
    return rv;
}

X509 *der_cert(unsigned char *der, long len)
{
    const unsigned char *p = der;
    X509 *cert = der ? d2i_X509(NULL, &p, len) : NULL;
    free(der);
    return cert;
}

X509 *token_cert(const char *rel)
{
    long len;
    unsigned char *der = token_read(rel, &len);
    return der_cert(der, len);
}

void put_le32(unsigned char *p, uint32_t v)
{
    p[0] = (unsigned char)v;
    p[1] = (unsigned char)(v >> 8);
    p[2] = (unsigned char)(v >> 16);
    p[3] = (unsigned char)(v >> 24);
}

EVP_PKEY *sm2_generate(void)
{
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_from_name(NULL, "SM2", NULL);
    if (ctx == NULL || EVP_PKEY_keygen_init(ctx) <= 0 || EVP_PKEY_keygen(ctx, &key) <= 0)
        key = NULL;
    EVP_PKEY_CTX_free(ctx);
    return key;
}

int sm2_public_xy(EVP_PKEY *key, unsigned char x[32], unsigned char y[32])
{
    BIGNUM *bx = NULL, *by = NULL;
    int rv = -1;
    if (EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_X, &bx)
        && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_Y, &by)
        && BN_bn2binpad(bx, x, 32) == 32 && BN_bn2binpad(by, y, 32) == 32)
        rv = 0;
    BN_free(bx);
    BN_free(by);
    return rv;
}

int sm2_z(const unsigned char x[32], const unsigned char y[32], const char *id, size_t idlen,
          unsigned char z[32])
{
    EC_GROUP *group = EC_GROUP_new_by_curve_name(NID_sm2);
    BIGNUM *p = BN_new(), *a = BN_new(), *b = BN_new(), *gx = BN_new(), *gy = BN_new();
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    unsigned char buf[6][32], entl[2];
    unsigned int zlen = 32;
    int rv = -1;
    if (group && p && a && b && gx && gy && md
        && EC_GROUP_get_curve(group, p, a, b, NULL)
        && EC_POINT_get_affine_coordinates(group, EC_GROUP_get0_generator(group), gx, gy, NULL)
        && BN_bn2binpad(a, buf[0], 32) == 32 && BN_bn2binpad(b, buf[1], 32) == 32
        && BN_bn2binpad(gx, buf[2], 32) == 32 && BN_bn2binpad(gy, buf[3], 32) == 32)
    {
        memcpy(buf[4], x, 32);
        memcpy(buf[5], y, 32);
        entl[0] = (unsigned char)((idlen * 8) >> 8);
        entl[1] = (unsigned char)(idlen * 8);
        if (EVP_DigestInit_ex(md, EVP_sm3(), NULL) && EVP_DigestUpdate(md, entl, 2)
            && EVP_DigestUpdate(md, id, idlen) && EVP_DigestUpdate(md, buf, sizeof buf)
            && EVP_DigestFinal_ex(md, z, &zlen))
            rv = 0;
    }
    EVP_MD_CTX_free(md);
    BN_free(p); BN_free(a); BN_free(b); BN_free(gx); BN_free(gy);
    EC_GROUP_free(group);
    return rv;
}

int sm2_sign_digest(EVP_PKEY *key, const unsigned char dgst[32], unsigned char r[32],
                    unsigned char s[32])
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    unsigned char der[128];
    const unsigned char *p = der;
    size_t len = sizeof der;
    ECDSA_SIG *sig = NULL;
    int rv = -1;
    if (ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, der, &len, dgst, 32) > 0
        && (sig = d2i_ECDSA_SIG(NULL, &p, (long)len)) != NULL
        && BN_bn2binpad(ECDSA_SIG_get0_r(sig), r, 32) == 32
        && BN_bn2binpad(ECDSA_SIG_get0_s(sig), s, 32) == 32)
        rv = 0;
    ECDSA_SIG_free(sig);
    EVP_PKEY_CTX_free(ctx);
    return rv;
}
