/*
 * Declares P/Invoke signatures for CryptoAPI provider, key, hash and signature calls in advapi32,
 * and for CryptDecodeObject in crypt32, along with the two sequential classes that match what that
 * decoder writes. A caller acquires a provider context first, derives key and hash handles from
 * it, and must destroy or release each handle itself, because all of them are plain IntPtr values
 * with no SafeHandle wrapping. Marshal.GetLastWin32Error gives the failure code only if it is read
 * right after the false return, before any other interop call.
 */
using System;
using System.Runtime.InteropServices;

namespace PeatTestApp
{
    /// <summary>
    /// The CryptoAPI functions (advapi32) and the ASN.1 decoder (crypt32) that the CSP tests call.
    /// Each sets the last error, which LogError reads.
    /// </summary>
    internal static class Crypto
    {
        /// <summary>
        /// pbData is a managed byte array, marshalled as a pointer to its first byte; what layout
        /// it must hold depends on dwParam.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        /// <summary>
        /// With CharSet.Auto on Windows, the runtime binds the wide-character entry point and
        /// passes both names as UTF-16; a null container or provider name goes through as a null
        /// pointer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// pbData is a raw pointer so callers can use the two-call pattern: pass IntPtr.Zero to get
        /// the needed size in pdwDataLen, allocate that many bytes, then call again; on return
        /// pdwDataLen holds the bytes written.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGenKey(IntPtr hProv, uint Algid, uint dwFlags, out IntPtr phKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, out IntPtr phHash);

        /// <summary>
        /// Same two-call sizing as CryptGetProvParam: first call with IntPtr.Zero for the signature
        /// length, second call with a buffer that size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignHash(IntPtr hHash, uint dwKeySpec, string sDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, out IntPtr phUserKey);

        /// <summary>
        /// Key parameters are sized and read with the same two-call pattern, into unmanaged memory
        /// the caller allocates and frees.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// lpszStructType is an IntPtr so that a small integer structure identifier can be passed
        /// in place of a string pointer; pvStructInfo is unmanaged memory, and the classes below
        /// can be read from it with Marshal.PtrToStructure.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptDecodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, out uint pcbStructInfo);

        /// <summary>
        /// X509_SEQUENCE_OF_ANY output: the element count and a pointer to an array of CRYPT_DER_BLOB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CRYPT_SEQUENCE_OF_ANY
        {
            public uint Count;
            /// <summary>
            /// The blobs sit contiguously: element i is at Blobs + i *
            /// Marshal.SizeOf(typeof(CRYPT_DER_BLOB)), which is 16 bytes on 64-bit (the uint padded
            /// to 8, then an 8-byte pointer), so element 2 starts 32 bytes in.
            /// </summary>
            public IntPtr Blobs;
        }

        /// <summary>
        /// CRYPT_DER_BLOB, and CRYPT_DATA_BLOB (the X509_OCTET_STRING output), which has the same layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CRYPT_DER_BLOB
        {
            public uint Length;
            /// <summary>
            /// Payload points into unmanaged decode memory, not into a managed copy, so its bytes
            /// must be copied out before that memory is freed.
            /// </summary>
            public IntPtr Payload;
        }
    }
}
