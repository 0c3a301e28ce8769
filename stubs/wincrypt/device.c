/* The stand-in device itself: see device.h. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <openssl/asn1.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include "device.h"

BOOL fail(DWORD code)
{
    errno = (int)code;
    return FALSE;
}

int providers_hidden(void)
{
    return getenv("WINCRYPT_NO_PROVIDERS") != NULL;
}

DWORD copy_out(BYTE *out, DWORD *outlen, const void *data, DWORD n)
{
    DWORD room = *outlen;
    *outlen = n;
    if (out == NULL)
        return ERROR_SUCCESS;
    if (room < n)
        return ERROR_MORE_DATA;
    memcpy(out, data, n);
    return ERROR_SUCCESS;
}

static EVP_PKEY_CTX *pkcs1(EVP_PKEY *key, const EVP_MD *md, int (*init)(EVP_PKEY_CTX *))
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    if (ctx && (init(ctx) <= 0 || EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) <= 0
                || EVP_PKEY_CTX_set_signature_md(ctx, md) <= 0)) {
        EVP_PKEY_CTX_free(ctx);
        ctx = NULL;
    }
    return ctx;
}

int rsa_sign(EVP_PKEY *key, const EVP_MD *md, const BYTE *hash, size_t hashlen, BYTE *sig, size_t *siglen)
{
    EVP_PKEY_CTX *ctx = pkcs1(key, md, EVP_PKEY_sign_init);
    int ok = ctx && EVP_PKEY_sign(ctx, sig, siglen, hash, hashlen) > 0;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

int rsa_verify(EVP_PKEY *key, const EVP_MD *md, const BYTE *hash, size_t hashlen, const BYTE *sig, size_t siglen)
{
    EVP_PKEY_CTX *ctx = pkcs1(key, md, EVP_PKEY_verify_init);
    int ok = ctx && EVP_PKEY_verify(ctx, sig, siglen, hash, hashlen) == 1;
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

/* Appends one DER element (tag, length, content) at p; the content may lie after p. */
static BYTE *der(BYTE *p, BYTE tag, const void *content, size_t n)
{
    BYTE head[4] = { tag };
    size_t h = 2;
    if (n < 0x80) {
        head[1] = (BYTE)n;
    } else if (n < 0x100) {
        head[1] = 0x81, head[2] = (BYTE)n, h = 3;
    } else {
        head[1] = 0x82, head[2] = (BYTE)(n >> 8), head[3] = (BYTE)n, h = 4;
    }
    memmove(p + h, content, n);
    memcpy(p, head, h);
    return p + h + n;
}

static BYTE *der_int(BYTE *p, int64_t value)
{
    ASN1_INTEGER *i = ASN1_INTEGER_new();
    ASN1_INTEGER_set_int64(i, value);
    i2d_ASN1_INTEGER(i, &p);
    ASN1_INTEGER_free(i);
    return p;
}

/* SEQUENCE {
     INTEGER 1, OCTET STRING provider, OCTET STRING container, OCTET STRING SHA-256 of the public key,
     INTEGER protection flags,
     SEQUENCE { OCTET STRING { SEQUENCE { OCTET STRING { SEQUENCE of 10 {
       INTEGER 1, INTEGER group id, INTEGER key bits, INTEGER 0 (x7) } } } },
       OCTET STRING SHA-256 of the first } } */
DWORD attestation(EVP_PKEY *key, DWORD protection, const char *provider, const char *container, BYTE *out)
{
    BYTE body[ATTESTATION_MAX], props[256], *p = props, *q, *pub = NULL, digest[32];
    const char *group = getenv("WINCRYPT_EPID_GROUP_ID");
    int n, publen;

    p = der_int(p, 1);
    p = der_int(p, strtoll(group ? group : "1234", NULL, 10));
    p = der_int(p, EVP_PKEY_get_bits(key));
    for (n = 0; n < 7; n++)
        p = der_int(p, 0);
    p = der(props, 0x30, props, p - props);
    p = der(props, 0x04, props, p - props);
    p = der(props, 0x30, props, p - props);
    p = der(props, 0x04, props, p - props);
    SHA256(props, p - props, digest);
    p = der(p, 0x04, digest, sizeof digest);
    n = p - props;

    q = body;
    q = der_int(q, 1);
    q = der(q, 0x04, provider, strlen(provider));
    q = der(q, 0x04, container, strlen(container));
    publen = i2d_PUBKEY(key, &pub);
    SHA256(pub, publen, digest);
    OPENSSL_free(pub);
    q = der(q, 0x04, digest, sizeof digest);
    q = der_int(q, protection);
    q = der(q, 0x30, props, n);
    return der(out, 0x30, body, q - body) - out;
}

void audit(const char *what, const char *provider, const char *container)
{
    const char *store = getenv("EVENTLOG_STORE");
    char path[4096];
    struct timespec now;
    struct tm tm;
    FILE *f;

    snprintf(path, sizeof path, "%s", store ? store : "/tmp/eventlog");
    mkdir(path, 0777);
    strncat(path, "/Intel-IPT with PKI-Crypto", sizeof path - strlen(path) - 1);
    mkdir(path, 0777);
    strncat(path, "/Audit", sizeof path - strlen(path) - 1);
    if ((f = fopen(path, "a")) == NULL)
        return;
    clock_gettime(CLOCK_REALTIME, &now);
    gmtime_r(&now.tv_sec, &tm);
    fprintf(f, "%04d-%02d-%02dT%02d:%02d:%02d.%07ldZ\tIntel-IPT with PKI-Crypto\tInformation\t%s: container %s, provider %s\n",
            tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, now.tv_nsec / 100,
            what, container, provider);
    fclose(f);
}
