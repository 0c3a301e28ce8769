/* Stand-in for advapi32.dll's CryptoAPI functions with the device's two CSPs (type 24) behind them
   (see device.h). Containers and their keys live in this library's memory. */
#include <stdlib.h>
#include <string.h>
#include "device.h"

#define PP_CLIENT_HWND 1
#define PP_NAME 4
#define PP_VERSION 5
#define CRYPT_VERIFYCONTEXT 0xF0000000
#define CRYPT_NEWKEYSET 0x00000008
#define CRYPT_DELETEKEYSET 0x00000010
#define AT_SIGNATURE 2
#define CALG_SHA1 0x8004
#define KP_ATTESTATION 0x90000004

static const char *const providers[] = { "Intel IPT CSP - Non-Exportable Keys", "Intel IPT CSP - Exportable Keys" };

struct container {
    const char *provider;
    char name[256];
    EVP_PKEY *key;
    DWORD protection;
    struct container *next;
};

/* A context, key or hash handle: the provider, and the container unless it is a verify context. */
struct handle {
    const char *provider;
    struct container *container;
    EVP_MD_CTX *hash;
};

static struct container *containers;

static struct container **find(const char *provider, const char *name)
{
    struct container **c = &containers;
    while (*c && ((*c)->provider != provider || strcmp((*c)->name, name) != 0))
        c = &(*c)->next;
    return c;
}

static struct handle *new_handle(const char *provider, struct container *container)
{
    struct handle *h = calloc(1, sizeof *h);
    h->provider = provider;
    h->container = container;
    return h;
}

static BOOL out_bytes(BYTE *out, DWORD *outlen, const void *data, DWORD n)
{
    DWORD error = copy_out(out, outlen, data, n);
    return error ? fail(error) : TRUE;
}

BOOL CryptSetProvParam(struct handle *h, DWORD param, const BYTE *data, DWORD flags)
{
    return param == PP_CLIENT_HWND ? TRUE : fail(NTE_BAD_TYPE);
}

BOOL CryptAcquireContextA(struct handle **ph, const char *container, const char *provider, DWORD type, DWORD flags)
{
    const char *p = NULL;
    struct container **c;
    size_t i;

    for (i = 0; i < 2 && !providers_hidden() && provider; i++)
        if (strcmp(provider, providers[i]) == 0)
            p = providers[i];
    *ph = NULL;
    if (p == NULL || type != 24)
        return fail(NTE_KEYSET_NOT_DEF);
    if (flags & CRYPT_VERIFYCONTEXT) {
        *ph = new_handle(p, NULL);
        return TRUE;
    }
    c = find(p, container ? container : "");
    if (flags & CRYPT_DELETEKEYSET) {
        struct container *gone = *c;
        if (gone == NULL)
            return fail(NTE_BAD_KEYSET);
        *c = gone->next;
        audit("Key container deleted", p, gone->name);
        EVP_PKEY_free(gone->key);
        free(gone);
        return TRUE;
    }
    if (flags & CRYPT_NEWKEYSET) {
        if (*c)
            return fail(NTE_EXISTS);
        *c = calloc(1, sizeof **c);
        (*c)->provider = p;
        strncpy((*c)->name, container ? container : "", sizeof (*c)->name - 1);
    } else if (*c == NULL) {
        return fail(NTE_BAD_KEYSET);
    }
    *ph = new_handle(p, *c);
    return TRUE;
}

BOOL CryptGetProvParam(struct handle *h, DWORD param, BYTE *data, DWORD *len, DWORD flags)
{
    static const BYTE version[4] = { 0x00, 0x02, 0x00, 0x01 };
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (param == PP_NAME)
        return out_bytes(data, len, h->provider, strlen(h->provider) + 1);
    if (param == PP_VERSION)
        return out_bytes(data, len, version, sizeof version);
    return fail(NTE_BAD_TYPE);
}

BOOL CryptReleaseContext(struct handle *h, DWORD flags)
{
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    free(h);
    return TRUE;
}

/* The key length is in the upper 16 bits of the flags, the protection flags in the lower. */
BOOL CryptGenKey(struct handle *h, DWORD algid, DWORD flags, struct handle **pkey)
{
    struct container *c = h ? h->container : NULL;
    if (c == NULL)
        return fail(h ? NTE_BAD_KEYSET : ERROR_INVALID_HANDLE);
    if (algid != AT_SIGNATURE)
        return fail(NTE_BAD_ALGID);
    EVP_PKEY_free(c->key);
    c->key = EVP_RSA_gen(flags >> 16 ? flags >> 16 : 1024);
    c->protection = flags & 0xFFFF;
    audit("Key created", c->provider, c->name);
    *pkey = new_handle(c->provider, c);
    return TRUE;
}

BOOL CryptGetUserKey(struct handle *h, DWORD spec, struct handle **pkey)
{
    if (h == NULL || h->container == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (spec != AT_SIGNATURE || h->container->key == NULL)
        return fail(NTE_NO_KEY);
    *pkey = new_handle(h->provider, h->container);
    return TRUE;
}

BOOL CryptDestroyKey(struct handle *key)
{
    return CryptReleaseContext(key, 0);
}

/* The form hashes no data, so the hash is of empty input. */
BOOL CryptCreateHash(struct handle *h, DWORD algid, struct handle *key, DWORD flags, struct handle **phash)
{
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (algid != CALG_SHA1)
        return fail(NTE_BAD_ALGID);
    *phash = new_handle(h->provider, h->container);
    (*phash)->hash = EVP_MD_CTX_new();
    EVP_DigestInit_ex((*phash)->hash, EVP_sha1(), NULL);
    return TRUE;
}

/* CryptoAPI returns the signature in little-endian byte order. */
BOOL CryptSignHashA(struct handle *hash, DWORD spec, const char *description, DWORD flags, BYTE *sig, DWORD *siglen)
{
    BYTE digest[EVP_MAX_MD_SIZE], out[1024], b;
    unsigned int n;
    size_t len = sizeof out, i;
    EVP_MD_CTX *copy;

    if (hash == NULL || hash->hash == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (spec != AT_SIGNATURE || hash->container == NULL || hash->container->key == NULL)
        return fail(NTE_NO_KEY);
    copy = EVP_MD_CTX_new();
    EVP_MD_CTX_copy_ex(copy, hash->hash);
    EVP_DigestFinal_ex(copy, digest, &n);
    EVP_MD_CTX_free(copy);
    if (!rsa_sign(hash->container->key, EVP_sha1(), digest, n, out, &len))
        return fail(NTE_BAD_KEY_STATE);
    for (i = 0; i < len / 2; i++)
        b = out[i], out[i] = out[len - 1 - i], out[len - 1 - i] = b;
    if (sig && *siglen >= len)
        audit("Hash signed", hash->provider, hash->container->name);
    return out_bytes(sig, siglen, out, len);
}

BOOL CryptDestroyHash(struct handle *hash)
{
    if (hash == NULL)
        return fail(ERROR_INVALID_HANDLE);
    EVP_MD_CTX_free(hash->hash);
    free(hash);
    return TRUE;
}

BOOL CryptGetKeyParam(struct handle *key, DWORD param, BYTE *data, DWORD *len, DWORD flags)
{
    BYTE blob[ATTESTATION_MAX];
    struct container *c = key ? key->container : NULL;
    if (c == NULL || c->key == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (param != KP_ATTESTATION)
        return fail(NTE_BAD_TYPE);
    return out_bytes(data, len, blob, attestation(c->key, c->protection, c->provider, c->name, blob));
}
