/*
 * Exposes Windows CryptoAPI to managed code through constants, structs laid out field by field
 * like their native counterparts, and extern entry points in advapi32 and crypt32. Native calls
 * return pointers to these structs, which callers read with Marshal.PtrToStructure, following
 * CERT_CONTEXT to CERT_INFO, or CRL_CONTEXT to CRL_INFO and then to its array of CRL_ENTRY. Every
 * handle or context obtained here lives in unmanaged memory and must go back through its matching
 * release call: CryptDestroyHash, CryptDestroyKey, CryptReleaseContext,
 * CertFreeCertificateContext, CertFreeCRLContext or CertCloseStore. Each import sets SetLastError,
 * so after a call returns false, Marshal.GetLastWin32Error gives the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CALVALIN.Crypto.Win32;

namespace CALVALIN.CryptoAPI
{
    /// <summary>
    /// P/Invoke declarations of Windows CryptoAPI (advapi32, crypt32) in the forms SignerHelper calls them.
    /// </summary>
    public static class CryptoApi
    {
        /// <summary>
        /// CRYPT_VERIFYCONTEXT acquires a provider with no key container, which is enough for
        /// hashing and for importing public keys but not for signing with a stored key.
        /// </summary>
        public const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        public const int HP_HASHVAL = 2;
        /// <summary>
        /// For CryptQueryObject, CERT_QUERY_OBJECT_BLOB means pvObject points to a CRYPTOAPI_BLOB
        /// in memory rather than to a file name, and the CRL flag accepts only CRL content.
        /// </summary>
        public const int CERT_QUERY_OBJECT_BLOB = 2;
        public const int CERT_QUERY_CONTENT_FLAG_CRL = 8;
        public const uint CRYPT_ASN_ENCODING = 1;
        /// <summary>
        /// Property ids for CertGetCertificateContextProperty: 2 yields a CRYPT_KEY_PROV_INFO that
        /// names the key container, and 20 yields the raw key identifier bytes.
        /// </summary>
        public const int CERT_KEY_PROV_INFO_PROP_ID = 2;
        public const int CERT_KEY_IDENTIFIER_PROP_ID = 20;

        /// <summary>
        /// Length-plus-pointer pair: pbData points to cbData bytes of unmanaged memory owned by
        /// whoever allocated the enclosing native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// cUnusedBits counts the unused bits in the last byte, so the bit length is cbData * 8 -
        /// cUnusedBits; for example, 3 bytes with 4 unused bits hold 20 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public IntPtr pbData;
            public int cUnusedBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// pbCertEncoded points to cbCertEncoded bytes of the encoded certificate, and pCertInfo
        /// points to its decoded CERT_INFO; both belong to the context and become invalid once it
        /// is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            /// <summary>
            /// FILETIME splits a 64-bit count of 100-nanosecond ticks into two 32-bit halves, which
            /// must be joined, high half shifted left by 32, before passing the value to
            /// DateTime.FromFileTimeUtc.
            /// </summary>
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRL_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCrlEncoded;
            public uint cbCrlEncoded;
            public IntPtr pCrlInfo;
            public IntPtr hCertStore;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRL_INFO
        {
            public uint dwVersion;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public FILETIME ThisUpdate;
            public FILETIME NextUpdate;
            /// <summary>
            /// rgCRLEntry points to cCRLEntry consecutive CRL_ENTRY structs, so walking them uses
            /// Marshal.SizeOf of CRL_ENTRY as the stride; a CRL that revokes nothing has a count of
            /// 0.
            /// </summary>
            public uint cCRLEntry;
            public IntPtr rgCRLEntry;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRL_ENTRY
        {
            /// <summary>
            /// As with every CryptoAPI integer blob, the serial number bytes are little-endian,
            /// with the least significant byte first.
            /// </summary>
            public CRYPTOAPI_BLOB SerialNumber;
            public FILETIME RevocationDate;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// pwszContainerName and pwszProvName point to null-terminated UTF-16 strings, read with
        /// Marshal.PtrToStringUni; dwKeySpec selects which key pair of the container is meant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_KEY_PROV_INFO
        {
            public IntPtr pwszContainerName;
            public IntPtr pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// No CharSet is given, so string parameters marshal as ANSI and the runtime binds to the
        /// A-suffixed export, here CryptAcquireContextA.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptAcquireContext(ref SafeCspHandle hProv, string pszContainer,
            string pszProvider, int dwProvType, uint dwFlags);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);

        /// <summary>
        /// The two overloads differ only in the provider handle: SafeCspHandle for contexts
        /// acquired through CryptAcquireContext, and IntPtr for raw handles such as the one
        /// CryptAcquireCertificatePrivateKey returns.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptCreateHash(SafeCspHandle hProv, int algId, IntPtr hKey, int dwFlags,
            out IntPtr phHash);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, int algId, IntPtr hKey, int dwFlags,
            out IntPtr phHash);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, int dwFlags);

        /// <summary>
        /// pdwDataLen is in/out: it carries the buffer size in and the bytes written out, and with
        /// a null pbData the call only reports the size needed. For HP_HASHVAL, a SHA-256 hash
        /// fills 32 bytes.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr hHash, int dwParam, byte[] pbData, ref int pdwDataLen,
            int dwFlags);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, byte[] pbData, int dwFlags);

        /// <summary>
        /// pdwSigLen is in/out in the same way; the signature bytes come back in CryptoAPI's
        /// little-endian order.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptSignHash(IntPtr hHash, int dwKeySpec, IntPtr sDescription, int dwFlags,
            byte[] pbSignature, ref int pdwSigLen);

        /// <summary>
        /// sDescription is a string, so this import also binds to the ANSI export;
        /// CryptVerifySignature expects the signature in little-endian order, as CryptSignHash
        /// produces it.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CryptVerifySignature(IntPtr hHash, byte[] pbSignature, int dwSigLen,
            IntPtr hPubKey, string sDescription, int dwFlags);

        /// <summary>
        /// pInfo points to a CERT_PUBLIC_KEY_INFO, such as the SubjectPublicKeyInfo inside a
        /// CERT_INFO; the key written to phKey must be freed with CryptDestroyKey.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CryptImportPublicKeyInfo(SafeCspHandle hCryptProv, uint dwCertEncodingType,
            IntPtr pInfo, out IntPtr phKey);

        /// <summary>
        /// IntPtr.Zero marks outputs the caller does not want. For CRL content, ppvContext receives
        /// a CRL_CONTEXT to free with CertFreeCRLContext, and phCertStore receives a store to close
        /// with CertCloseStore.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject,
            int dwExpectedContentTypeFlags, uint dwExpectedFormatTypeFlags, int dwFlags,
            IntPtr pdwMsgAndCertEncodingType, IntPtr pdwContentType, IntPtr pdwFormatType,
            ref IntPtr phCertStore, IntPtr phMsg, ref IntPtr ppvContext);

        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CertFreeCRLContext(IntPtr pCrlContext);

        /// <summary>
        /// pfCallerFreeProv reports whether the caller owns the returned provider and must release
        /// it with CryptReleaseContext; when it is false, the certificate keeps ownership.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, int dwFlags,
            IntPtr pvParameters, ref IntPtr phCryptProv, ref int pdwKeySpec, ref bool pfCallerFreeProv);

        /// <summary>
        /// Returns IntPtr.Zero on failure; szSubsystemProtocol names the system store, such as
        /// "MY", and marshals as ANSI.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol);

        /// <summary>
        /// Passing the previous result in pPrevCertContext continues the search after it, and the
        /// function frees that previous context; a result of IntPtr.Zero means no further match.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType,
            int dwFindFlags, int dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

        /// <summary>
        /// pcbData is in/out: with a null pvData the call only reports the byte count needed for
        /// the property.
        /// </summary>
        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId,
            IntPtr pvData, ref uint pcbData);

        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        [DllImport("crypt32", SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);
    }
}
