/* Stand-in for ncrypt.dll with the device's KSP behind it, beside a software KSP that the form does
   not pick (see device.h). Persisted keys live in this library's memory until deleted. */
#include <stdlib.h>
#include <string.h>
#include "device.h"

#define BCRYPT_PAD_PKCS1 0x00000002

struct provider {
    int magic;
    const char *name;
    DWORD version;
};

struct key {
    int magic;
    struct provider *provider;
    char name[256];
    EVP_PKEY *pkey;
    DWORD ui_policy;
    struct key *next;
};

enum { PROVIDER = 0x50, KEY = 0x4b };

static struct provider providers[] = {
    { PROVIDER, "Intel IPT KSP", 0x00030001 },
    { PROVIDER, "Microsoft Software Key Storage Provider", 0x00010000 },
};

static struct key *keys;

/* Narrows a UTF-16 string of ASCII characters. */
static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t i;
    for (i = 0; w && w[i] && i < size - 1; i++)
        out[i] = (char)w[i];
    out[i] = 0;
}

static SECURITY_STATUS out_bytes(BYTE *out, DWORD size, DWORD *result, const void *data, DWORD n)
{
    *result = size;
    return copy_out(out, result, data, n) ? NTE_BUFFER_TOO_SMALL : ERROR_SUCCESS;
}

SECURITY_STATUS NCryptEnumStorageProviders(DWORD *count, void **list, DWORD flags)
{
    size_t n = providers_hidden() ? 0 : 2, i, j, at = n * 2 * sizeof (WCHAR *);
    BYTE *buffer = calloc(1, at + 2 * 64 * sizeof (WCHAR));
    for (i = 0; i < n; i++) {
        WCHAR *name = (WCHAR *)(buffer + at);
        for (j = 0; providers[i].name[j]; j++)
            name[j] = providers[i].name[j];
        ((WCHAR **)buffer)[2 * i] = name;
        at += 64 * sizeof (WCHAR);
    }
    *count = n;
    *list = buffer;
    return ERROR_SUCCESS;
}

SECURITY_STATUS NCryptFreeBuffer(void *buffer)
{
    free(buffer);
    return ERROR_SUCCESS;
}

SECURITY_STATUS NCryptOpenStorageProvider(struct provider **ph, const WCHAR *wname, DWORD flags)
{
    char name[256];
    size_t i;
    narrow(wname, name, sizeof name);
    *ph = NULL;
    for (i = 0; i < 2 && !providers_hidden(); i++)
        if (strcmp(name, providers[i].name) == 0)
            *ph = &providers[i];
    return *ph ? ERROR_SUCCESS : NTE_KEYSET_NOT_DEF;
}

SECURITY_STATUS NCryptFreeObject(void *object)
{
    return ERROR_SUCCESS;
}

SECURITY_STATUS NCryptCreatePersistedKey(struct provider *p, struct key **pkey, const WCHAR *walg, const WCHAR *wname, DWORD spec, DWORD flags)
{
    char alg[16], name[256];
    struct key *k;
    if (p == NULL || p->magic != PROVIDER)
        return NTE_INVALID_HANDLE;
    narrow(walg, alg, sizeof alg);
    narrow(wname, name, sizeof name);
    if (strcmp(alg, "RSA") != 0)
        return NTE_NOT_SUPPORTED;
    for (k = keys; k; k = k->next)
        if (k->provider == p && strcmp(k->name, name) == 0)
            return NTE_EXISTS;
    k = calloc(1, sizeof *k);
    k->magic = KEY;
    k->provider = p;
    strcpy(k->name, name);
    k->next = keys;
    keys = k;
    *pkey = k;
    return ERROR_SUCCESS;
}

/* The UI policy's flags word (byte 4) is kept with the key; the window handle is accepted. */
SECURITY_STATUS NCryptSetProperty(struct key *k, const WCHAR *wproperty, const BYTE *in, DWORD size, DWORD flags)
{
    char property[64];
    if (k == NULL || k->magic != KEY)
        return NTE_INVALID_HANDLE;
    narrow(wproperty, property, sizeof property);
    if (strcmp(property, "UI Policy") == 0 && size >= 8) {
        memcpy(&k->ui_policy, in + 4, sizeof k->ui_policy);
        return ERROR_SUCCESS;
    }
    return strcmp(property, "HWND Handle") == 0 ? ERROR_SUCCESS : NTE_NOT_SUPPORTED;
}

SECURITY_STATUS NCryptFinalizeKey(struct key *k, DWORD flags)
{
    if (k == NULL || k->magic != KEY)
        return NTE_INVALID_HANDLE;
    if (k->pkey)
        return NTE_BAD_KEY_STATE;
    k->pkey = EVP_RSA_gen(2048);
    audit("Key created", k->provider->name, k->name);
    return ERROR_SUCCESS;
}

/* The digest algorithm is the one that BCRYPT_PKCS1_PADDING_INFO names. */
static SECURITY_STATUS pkcs1(struct key *k, const WCHAR *const *padding, DWORD flags, DWORD hashlen, const EVP_MD **md)
{
    char alg[32];
    if (k == NULL || k->magic != KEY)
        return NTE_INVALID_HANDLE;
    if (k->pkey == NULL)
        return NTE_BAD_KEY_STATE;
    if (!(flags & BCRYPT_PAD_PKCS1) || padding == NULL)
        return NTE_INVALID_PARAMETER;
    narrow(*padding, alg, sizeof alg);
    *md = EVP_get_digestbyname(alg);
    return *md && (DWORD)EVP_MD_get_size(*md) == hashlen ? ERROR_SUCCESS : NTE_INVALID_PARAMETER;
}

SECURITY_STATUS NCryptSignHash(struct key *k, const WCHAR *const *padding, const BYTE *hash, DWORD hashlen, BYTE *sig, DWORD siglen, DWORD *result, DWORD flags)
{
    const EVP_MD *md;
    size_t len;
    SECURITY_STATUS status = pkcs1(k, padding, flags, hashlen, &md);
    if (status)
        return status;
    len = EVP_PKEY_get_size(k->pkey);
    *result = len;
    if (sig == NULL)
        return ERROR_SUCCESS;
    if (siglen < len)
        return NTE_BUFFER_TOO_SMALL;
    if (!rsa_sign(k->pkey, md, hash, hashlen, sig, &len))
        return NTE_INVALID_PARAMETER;
    audit("Hash signed", k->provider->name, k->name);
    return ERROR_SUCCESS;
}

SECURITY_STATUS NCryptVerifySignature(struct key *k, const WCHAR *const *padding, const BYTE *hash, DWORD hashlen, const BYTE *sig, DWORD siglen, DWORD flags)
{
    const EVP_MD *md;
    SECURITY_STATUS status = pkcs1(k, padding, flags, hashlen, &md);
    if (status)
        return status;
    return rsa_verify(k->pkey, md, hash, hashlen, sig, siglen) ? ERROR_SUCCESS : NTE_BAD_SIGNATURE;
}

/* A provider's "Version"; a finalized key's attestation ("Intel Attestation"). */
SECURITY_STATUS NCryptGetProperty(void *object, const WCHAR *wproperty, BYTE *out, DWORD size, DWORD *result, DWORD flags)
{
    char property[64];
    struct provider *p = object;
    struct key *k = object;
    BYTE blob[ATTESTATION_MAX];

    if (object == NULL)
        return NTE_INVALID_HANDLE;
    narrow(wproperty, property, sizeof property);
    if (p->magic == PROVIDER && strcmp(property, "Version") == 0)
        return out_bytes(out, size, result, &p->version, sizeof p->version);
    if (k->magic == KEY && strcmp(property, "Intel Attestation") == 0)
        return k->pkey ? out_bytes(out, size, result, blob, attestation(k->pkey, k->ui_policy, k->provider->name, k->name, blob))
                       : NTE_BAD_KEY_STATE;
    return NTE_NOT_SUPPORTED;
}

SECURITY_STATUS NCryptDeleteKey(struct key *k, DWORD flags)
{
    struct key **at = &keys;
    if (k == NULL || k->magic != KEY)
        return NTE_INVALID_HANDLE;
    while (*at && *at != k)
        at = &(*at)->next;
    if (*at == NULL)
        return NTE_INVALID_HANDLE;
    *at = k->next;
    audit("Key deleted", k->provider->name, k->name);
    EVP_PKEY_free(k->pkey);
    k->magic = 0;
    free(k);
    return ERROR_SUCCESS;
}
