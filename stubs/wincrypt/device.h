/* Stand-in for the hardware crypto device behind the Windows providers (a device), shared by the
   stand-ins for advapi32.dll (its CSPs), ncrypt.dll (its KSPs) and crypt32.dll: the Windows types
   and codes they use, the device's keys (OpenSSL RSA, kept in memory), its attestation, and the
   audit events it writes to the stand-in event store (EVENTLOG_STORE, default /tmp/eventlog).
   Settings: WINCRYPT_NO_PROVIDERS (any value: no provider is reported or opened) and
   WINCRYPT_EPID_GROUP_ID (the group id in the attestation, default 1234). */
#include <stddef.h>
#include <stdint.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint8_t BYTE;
typedef uint16_t WCHAR;
typedef uint32_t SECURITY_STATUS;

#define TRUE 1
#define FALSE 0
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 0x00000002
#define ERROR_INVALID_HANDLE 0x00000006
#define ERROR_INVALID_PARAMETER 0x00000057
#define ERROR_MORE_DATA 0x000000ea
#define NTE_BAD_SIGNATURE 0x80090006
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_FLAGS 0x80090009
#define NTE_BAD_TYPE 0x8009000A
#define NTE_BAD_KEY_STATE 0x8009000B
#define NTE_NO_KEY 0x8009000D
#define NTE_EXISTS 0x8009000F
#define NTE_BAD_KEYSET 0x80090016
#define NTE_KEYSET_NOT_DEF 0x80090019
#define NTE_INVALID_HANDLE 0x80090026
#define NTE_INVALID_PARAMETER 0x80090027
#define NTE_BUFFER_TOO_SMALL 0x80090028
#define NTE_NOT_SUPPORTED 0x80090029

/* Sets the last error (errno, which Mono's GetLastWin32Error reads) and returns FALSE. */
BOOL fail(DWORD code);
/* Whether the setting hides every provider. */
int providers_hidden(void);
/* Copies n bytes out as a Windows size-query function does: a null buffer asks for the size. */
DWORD copy_out(BYTE *out, DWORD *outlen, const void *data, DWORD n);
/* Signs or verifies a digest with PKCS#1 v1.5 padding; 1 on success. */
int rsa_sign(EVP_PKEY *key, const EVP_MD *md, const BYTE *hash, size_t hashlen, BYTE *sig, size_t *siglen);
int rsa_verify(EVP_PKEY *key, const EVP_MD *md, const BYTE *hash, size_t hashlen, const BYTE *sig, size_t siglen);
/* Writes the key's attestation (DER) into out, which holds ATTESTATION_MAX bytes; returns its length. */
#define ATTESTATION_MAX 1024
DWORD attestation(EVP_PKEY *key, DWORD protection, const char *provider, const char *container, BYTE *out);
/* Appends an audit event to the stand-in event store. */
void audit(const char *what, const char *provider, const char *container);
