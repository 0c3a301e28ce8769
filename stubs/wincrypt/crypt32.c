/* Stand-in for crypt32.dll's CryptDecodeObject (see device.h), for X509_ASN_ENCODING and the three
   struct types the form decodes, with Windows' output layouts: each output holds its structure
   followed by the bytes that it points to. */
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/asn1.h>
#include "device.h"

#define X509_ASN_ENCODING 0x00000001
#define X509_OCTET_STRING 25
#define X509_INTEGER 27
#define X509_SEQUENCE_OF_ANY 34
#define CRYPT_E_ASN1_EOD 0x80093102
#define CRYPT_E_ASN1_LARGE 0x80093104
#define CRYPT_E_ASN1_BADTAG 0x8009310B

typedef struct {
    DWORD cbData;
    BYTE *pbData;
} CRYPT_DER_BLOB;

typedef struct {
    DWORD cValue;
    CRYPT_DER_BLOB *rgValue;
} CRYPT_SEQUENCE_OF_ANY;

/* Reads one element's header at *p: its content length, and 0 or the error code. */
static DWORD header(const BYTE **p, long max, int tag, long *len)
{
    int t, xclass;
    if (max <= 0 || ASN1_get_object(p, len, &t, &xclass, max) & 0x80)
        return CRYPT_E_ASN1_EOD;
    return tag < 0 || (t == tag && xclass == V_ASN1_UNIVERSAL) ? 0 : CRYPT_E_ASN1_BADTAG;
}

BOOL CryptDecodeObject(DWORD encoding, uintptr_t type, const BYTE *encoded, DWORD cb, DWORD flags, void *out, DWORD *outlen)
{
    const BYTE *p = encoded, *end, *start;
    long len;
    DWORD error, n = 0, size, room = *outlen;
    BYTE *buffer;

    if (!(encoding & X509_ASN_ENCODING) || (type != X509_OCTET_STRING && type != X509_INTEGER && type != X509_SEQUENCE_OF_ANY))
        return fail(ERROR_FILE_NOT_FOUND);

    if (type == X509_INTEGER) {
        ASN1_INTEGER *i;
        int64_t value;
        int32_t v32;
        if ((error = header(&p, cb, V_ASN1_INTEGER, &len)))
            return fail(error);
        p = encoded;
        i = d2i_ASN1_INTEGER(NULL, &p, cb);
        error = i == NULL ? CRYPT_E_ASN1_EOD : !ASN1_INTEGER_get_int64(&value, i) || value < INT_MIN || value > INT_MAX ? CRYPT_E_ASN1_LARGE : 0;
        ASN1_INTEGER_free(i);
        if (error)
            return fail(error);
        v32 = (int32_t)value;
        error = copy_out(out, outlen, &v32, sizeof v32);
        return error ? fail(error) : TRUE;
    }

    if ((error = header(&p, cb, type == X509_OCTET_STRING ? V_ASN1_OCTET_STRING : V_ASN1_SEQUENCE, &len)))
        return fail(error);
    start = p;
    end = p + len;
    if (type == X509_OCTET_STRING) {
        size = sizeof (CRYPT_DER_BLOB) + len;
    } else {
        /* Counts the elements; each blob holds a whole element, header included. */
        for (; p < end; p += len, n++)
            if ((error = header(&p, end - p, -1, &len)))
                return fail(error);
        size = sizeof (CRYPT_SEQUENCE_OF_ANY) + n * sizeof (CRYPT_DER_BLOB) + (end - start);
    }
    *outlen = size;
    if (out == NULL)
        return TRUE;
    if (room < size)
        return fail(ERROR_MORE_DATA);

    buffer = (BYTE *)out + size - (end - start);
    memcpy(buffer, start, end - start);
    if (type == X509_OCTET_STRING) {
        CRYPT_DER_BLOB *blob = out;
        blob->cbData = end - start;
        blob->pbData = buffer;
    } else {
        CRYPT_SEQUENCE_OF_ANY *sequence = out;
        DWORD i;
        sequence->cValue = n;
        sequence->rgValue = (CRYPT_DER_BLOB *)(sequence + 1);
        for (i = 0, p = start; i < n; i++) {
            const BYTE *element = p;
            header(&p, end - p, -1, &len);
            p += len;
            sequence->rgValue[i].cbData = p - element;
            sequence->rgValue[i].pbData = buffer + (element - start);
        }
    }
    return TRUE;
}
