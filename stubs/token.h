/*
 * Shared by the stand-ins in this folder (not part of any product): the token folder that plays
 * the USB key's storage, named by the environment variable SYTETRO_TOKEN, and the SM2, certificate
 * and byte helpers that more than one stand-in needs. stubs/make-token.sh lays such a folder out.
 */
#ifndef SYTETRO_TOKEN_H
#define SYTETRO_TOKEN_H
#include <stddef.h>
#include <stdint.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

/* The token folder, or NULL when the variable is unset or names no folder (no key present). */
const char *token_dir(void);
/* DIR/rel into out; 0 on success. */
int token_path(char *out, size_t n, const char *rel);
/* The file DIR/rel, malloc'd with a NUL after its end; NULL when missing. */
unsigned char *token_read(const char *rel, long *len);
/* The file DIR/rel as text with trailing white space cut, into out; 0 on success. */
int token_text(const char *rel, char *out, size_t n);
/* Writes DIR/rel, making its folder; 0 on success. */
int token_write(const char *rel, const void *data, long len);
/* PEM private key / DER certificate at DIR/rel; NULL when missing. */
EVP_PKEY *token_key(const char *rel);
int token_save_key(const char *rel, EVP_PKEY *key);
X509 *token_cert(const char *rel);
/* The certificate in der (malloc'd, freed here; NULL gives NULL). */
X509 *der_cert(unsigned char *der, long len);
/* v little-endian into p[0..3]. */
void put_le32(unsigned char *p, uint32_t v);

/* A new SM2 key pair. */
EVP_PKEY *sm2_generate(void);
/* The public point's coordinates, big-endian, 32 bytes each; 0 on success. */
int sm2_public_xy(EVP_PKEY *key, unsigned char x[32], unsigned char y[32]);
/* Z = SM3(ENTL || ID || a || b || xG || yG || xA || yA) for the public point (xA, yA). */
int sm2_z(const unsigned char x[32], const unsigned char y[32], const char *id, size_t idlen,
          unsigned char z[32]);
/* SM2 signature of a 32-byte digest: r and s big-endian, 32 bytes each; 0 on success. */
int sm2_sign_digest(EVP_PKEY *key, const unsigned char dgst[32], unsigned char r[32],
                    unsigned char s[32]);
#endif
