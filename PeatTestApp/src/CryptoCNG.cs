/*
 * Declares P/Invoke signatures for CNG key storage: opening a provider, creating and finalizing a
 * persisted key, getting and setting properties, signing, verifying and deleting. It also offers
 * one helper that lists installed provider names filtered by a fixed prefix. Provider and key
 * handles come back as SafeNCryptProviderHandle and SafeNCryptKeyHandle, so they are released on
 * disposal rather than by an explicit free call. None of the imports sets the last error; each
 * returns its status as SecurityStatus, which callers compare with ErrorSuccess.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PeatTestApp
{
    /// <summary>
    /// The CNG key storage functions (ncrypt) that the KSP tests call.
    /// </summary>
    internal static class CryptoCNG
    {
        /// <summary>
        /// Only success has a name here, so any other returned status still fits the uint but
        /// prints through ToString as its plain decimal number.
        /// </summary>
        public enum SecurityStatus : uint
        {
            ErrorSuccess = 0
        }

        /// <summary>
        /// These flag enums define only NONE; any other flag value has to be cast from uint.
        /// </summary>
        [Flags]
        public enum CNGPropertyFlags : uint
        {
            NONE = 0
        }

        [Flags]
        public enum KeyTypeFlags : uint
        {
            NONE = 0
        }

        [Flags]
        public enum KeyCreationFlags : uint
        {
            NONE = 0
        }

        [Flags]
        public enum FinalizeKeyFlags : uint
        {
            NONE = 0
        }

        /// <summary>
        /// To go through the IntPtr pPaddingInfo of sign or verify, this struct must first be
        /// marshalled into unmanaged memory, for example with Marshal.StructureToPtr into an
        /// AllocHGlobal block, and the caller then owns both that block and the UTF-16 string it
        /// points to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BCRYPT_PKCS1_PADDING_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszAlgId;
        }

        /// <summary>
        /// CharSet.Unicode passes the provider name as UTF-16, which the ncrypt API expects.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern SecurityStatus NCryptOpenStorageProvider(out SafeNCryptProviderHandle phProvider, string pszProviderName, uint dwFlags);

        /// <summary>
        /// Calling with a null pbOutput and cbOutput 0 returns the needed size in pcbResult; a
        /// second call with an array of that size fills it.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern SecurityStatus NCryptGetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbOutput, int cbOutput, out int pcbResult, CNGPropertyFlags dwFlags);

        /// <summary>
        /// A non-null pszKeyName makes a persisted key, and creating one whose name already exists
        /// in the provider fails; the key cannot be used until NCryptFinalizeKey has run.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern SecurityStatus NCryptCreatePersistedKey(SafeNCryptProviderHandle hProvider, out SafeNCryptKeyHandle phKey, string pszAlgId, string pszKeyName, KeyTypeFlags dwLegacyKeySpec, KeyCreationFlags dwFlags);

        /// <summary>
        /// Properties such as key length or export policy are set between creation and
        /// finalization, because finalizing fixes them.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern SecurityStatus NCryptSetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbInput, int cbInput, CNGPropertyFlags dwFlags);

        [DllImport("ncrypt.dll")]
        public static extern SecurityStatus NCryptFinalizeKey(SafeNCryptKeyHandle hKey, FinalizeKeyFlags dwFlags);

        /// <summary>
        /// Passing a null pbSignature returns the required signature length in pcbResult, so
        /// signing is usually two calls.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern SecurityStatus NCryptSignHash(SafeNCryptKeyHandle hKey, IntPtr pPaddingInfo, byte[] pbHashValue, int cbHashValue, byte[] pbSignature, int cbSignature, out int pcbResult, uint dwFlags);

        /// <summary>
        /// The call returns ErrorSuccess only when the signature matches the hash under this key.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern SecurityStatus NCryptVerifySignature(SafeNCryptKeyHandle hKey, IntPtr pPaddingInfo, byte[] pbHashValue, int cbHashValue, byte[] pbSignature, int cbSignature, uint dwFlags);

        [DllImport("ncrypt.dll")]
        public static extern SecurityStatus NCryptDeleteKey(SafeNCryptKeyHandle hKey, uint dwFlags);

        /// <summary>
        /// The provider list is allocated by ncrypt and must be released with NCryptFreeBuffer, as
        /// the helper below does.
        /// </summary>
        [DllImport("ncrypt.dll")]
        private static extern SecurityStatus NCryptEnumStorageProviders(out uint pdwProviderCount, out IntPtr ppProviderList, uint dwFlags);

        [DllImport("ncrypt.dll")]
        private static extern SecurityStatus NCryptFreeBuffer(IntPtr pvInput);

        /// <summary>
        /// The names of the installed key storage providers that are Intel's.
        /// </summary>
        public static List<string> GetIntelCngProviders()
        {
            List<string> providers = new List<string>();
            uint count;
            IntPtr list;
            // On failure no list has been allocated, so nothing is freed; an empty result
            // therefore means either no matches or a failed enumeration.
            if (NCryptEnumStorageProviders(out count, out list, 0) != SecurityStatus.ErrorSuccess)
            {
                return providers;
            }

            // Each NCryptProviderName holds two string pointers: pszName, then pszComment.
            for (int i = 0; i < count; i++)
            {
                // Entry i's name pointer is at byte i * 2 * IntPtr.Size; on 64-bit, entry 3's name
                // is at byte 48 and its comment at byte 56.
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(list, i * 2 * IntPtr.Size));
                // The match is a case-sensitive prefix check, so names with any other casing are
                // skipped.
                if (name.StartsWith("Intel"))
                {
                    providers.Add(name);
                }
            }
            // The names were already copied into managed strings by PtrToStringUni, so the
            // returned list stays valid after the buffer is freed.
            NCryptFreeBuffer(list);
            return providers;
        }
    }
}
