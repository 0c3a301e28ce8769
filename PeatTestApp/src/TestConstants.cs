/*
 * Gathers the provider names, provider type, flag bits, parameter selectors and ASN.1 decode ids
 * used with CryptoAPI, NCrypt and crypt32, plus an enum of Win32 and NTE error codes for reading
 * their results. Every member is a const or a static readonly field, so the class holds no state
 * that changes at run time.
 */
using System;

namespace PeatTestApp
{
    public class TestConstants
    {

        public const string intelEnhancedProviderName = "Intel IPT CSP - Non-Exportable Keys";
        public const string intelSecureProviderName  = "Intel IPT CSP - Exportable Keys";
        /// <summary>
        /// Typed UInt32 to match a DWORD provider type argument.
        /// </summary>
        public const UInt32 providerType = 24;

        /// <summary>
        /// CryptAcquireContext flags: CRYPT_VERIFYCONTEXT, CRYPT_NEWKEYSET, CRYPT_DELETEKEYSET.
        /// </summary>
        public const UInt32 CryptVerifyContext = 0xF0000000;
        public const UInt32 CryptNewkeyset = 0x00000008;
        public const UInt32 CryptDeletekeyset = 0x00000010;
        /// <summary>
        /// CryptGenKey flag CRYPT_FORCE_KEY_PROTECTION_HIGH.
        /// </summary>
        public const UInt32 CryptForceKeyProtectionHigh = 0x00008000;
        /// <summary>
        /// CryptGetProvParam parameters PP_NAME and PP_VERSION.
        /// </summary>
        public const UInt32 PpName = 4;
        /// <summary>
        /// PpName and PpVersion are single dwParam selectors, not bit flags, so they must not be
        /// OR-ed together.
        /// </summary>
        public const UInt32 PpVersion = 5;
        /// <summary>
        /// NCryptSignHash and NCryptVerifySignature flag BCRYPT_PAD_PKCS1.
        /// </summary>
        public const UInt32 BcryptPadPkcs1 = 0x00000002;
        /// <summary>
        /// CryptDecodeObject encoding X509_ASN_ENCODING, and the struct types X509_SEQUENCE_OF_ANY,
        /// X509_OCTET_STRING and X509_INTEGER, which crypt32 takes as an LPCSTR.
        /// </summary>
        public const UInt32 X509AsnEncoding = 0x00000001;
        /// <summary>
        /// IntPtr because crypt32 reads these small ids through its pointer-sized struct-type
        /// argument instead of a string pointer.
        /// </summary>
        public static readonly IntPtr X509SequenceOfAny = (IntPtr)34;
        public static readonly IntPtr X509OctetString = (IntPtr)25;
        public static readonly IntPtr X509Int = (IntPtr)27;

        /// <summary>
        /// Backed by uint so the NTE_ values, which have the top bit set, fit without a cast, while
        /// Win32 codes such as ERROR_MORE_DATA share the same enum.
        /// </summary>
        public enum ErrorCodes : uint
        {
            /// <summary>
            /// Zero, so a default ErrorCodes value reads as ERROR_SUCCESS.
            /// </summary>
            ERROR_SUCCESS = 0x00000000,
            ERROR_FILE_NOT_FOUND = 0x00000002,
            ERROR_INVALID_HANDLE = 0x00000006,
            ERROR_NOT_ENOUGH_MEMORY = 0x00000008,
            ERROR_NO_MORE_FILES = 0x00000012,
            ERROR_INVALID_PARAMETER = 0x00000057,
            ERROR_BUSY = 0x000000aa,
            ERROR_MORE_DATA = 0x000000ea,
            ERROR_NO_TOKEN = 0x000003f0,
            ERROR_INSUFFICIENT_BUFFER = 0x0000007a,
            ERROR_NO_MORE_ITEMS = 0x00000103,
            ERROR_NOT_OWNER = 0x00000120,
            ERROR_CANCELLED = 0x000004c7,
            ERROR_PRIVILEGE_NOT_HELD = 0x00000522,
            /// <summary>
            /// NTE_ codes start at 0x80090001 and mostly run in sequence, but 0x80090023 to
            /// 0x80090025 and 0x8009002A to 0x8009002C have no member here, so converting such a
            /// value to text gives a plain number rather than a name.
            /// </summary>
            NTE_BAD_UID = 0x80090001,
            NTE_BAD_HASH = 0x80090002,
            NTE_BAD_KEY = 0x80090003,
            /// <summary>
            /// NTE_BAD_LENGTH is an alias of NTE_BAD_LEN, so both names hold 0x80090004 and
            /// converting that value back to a name may give either one.
            /// </summary>
            NTE_BAD_LEN = 0x80090004, NTE_BAD_LENGTH = NTE_BAD_LEN,
            NTE_BAD_DATA = 0x80090005,
            NTE_BAD_SIGNATURE = 0x80090006,
            NTE_BAD_VER = 0x80090007,
            NTE_BAD_ALGID = 0x80090008,
            NTE_BAD_FLAGS = 0x80090009,
            NTE_BAD_TYPE = 0x8009000A,
            NTE_BAD_KEY_STATE = 0x8009000B,
            NTE_BAD_HASH_STATE = 0x8009000C,
            NTE_NO_KEY = 0x8009000D,
            NTE_NO_MEMORY = 0x8009000E,
            NTE_EXISTS = 0x8009000F,
            NTE_PERM = 0x80090010,
            NTE_NOT_FOUND = 0x80090011,
            NTE_DOUBLE_ENCRYPT = 0x80090012,
            NTE_BAD_PROVIDER = 0x80090013,
            NTE_BAD_PROV_TYPE = 0x80090014,
            NTE_BAD_PUBLIC_KEY = 0x80090015,
            NTE_BAD_KEYSET = 0x80090016,
            NTE_PROV_TYPE_NOT_DEF = 0x80090017,
            NTE_PROV_TYPE_ENTRY_BAD = 0x80090018,
            NTE_KEYSET_NOT_DEF = 0x80090019,
            NTE_KEYSET_ENTRY_BAD = 0x8009001A,
            NTE_PROV_TYPE_NO_MATCH = 0x8009001B,
            NTE_SIGNATURE_FILE_BAD = 0x8009001C,
            NTE_PROVIDER_DLL_FAIL = 0x8009001D,
            NTE_PROV_DLL_NOT_FOUND = 0x8009001E,
            NTE_BAD_KEYSET_PARAM = 0x8009001F,
            NTE_FAIL = 0x80090020,
            NTE_SYS_ERR = 0x80090021,
            NTE_SILENT_CONTEXT = 0x80090022,
            NTE_INVALID_HANDLE = 0x80090026,
            NTE_INVALID_PARAMETER = 0x80090027,
            NTE_BUFFER_TOO_SMALL = 0x80090028,
            NTE_NOT_SUPPORTED = 0x80090029,
            NTE_INTERNAL_ERROR = 0x8009002D
        }
    }


}
