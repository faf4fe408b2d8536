/*
 * Wraps native CryptoAPI calls for hashing, signing, checking signatures and reading certificate
 * properties and CRLs. Provider handles come from GetCspHandle, which uses a keyed certificate's
 * own provider type or an explicit type, and otherwise tries three fixed types in order.
 * Verification hashes the data, imports the certificate's public key and checks the signature,
 * retrying across the types for certificates without a private key. The string overload first
 * rejects certificates listed in any supplied CRL. Sign works on a native certificate context,
 * such as one returned by FindCertificateByOpenKeyId, and frees that context itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CALVALIN.CryptoAPI;
using CALVALIN.Crypto.Win32;

namespace CALVALIN.Crypto
{
    public static class SignerHelper
    {
        private const int HashAlgorithmId = 32819;
        private const int PrimaryProviderType = 420;
        private const int SecondaryProviderType = 422;
        private const int TertiaryProviderType = 424;
        private const uint PublicKeyEncodingType = 65537;
        private const uint QueryFormatFlagBinary = 2;
        private const int AcquireSilentFlag = 64;
        private const int SignaturePinParam = 33;
        private const int FindByKeyIdentifier = 983040;
        private const uint KeyIdentifierBufferSize = 128;

        public static byte[] GetHash(byte[] data)
        {
            // Uses GetCspHandle with no certificate, so the first of the three provider types that
            // can be acquired does the hashing.
            SafeCspHandle phProv = GetCspHandle();
            
            IntPtr phHash = IntPtr.Zero;

            // Hash data
            if (!CryptoApi.CryptCreateHash(phProv, HashAlgorithmId, IntPtr.Zero, 0, out phHash))
            {
                // If that provider can't create the hash, a context of the secondary type is
                // acquired into the same handle variable and the hash is tried once more; a second
                // failure throws.
                if (!CryptoApi.CryptAcquireContext(ref phProv, null, "", SecondaryProviderType, CryptoApi.CRYPT_VERIFYCONTEXT))
                {
                    throw new Exception("CryptAcquireContext error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                if (!CryptoApi.CryptCreateHash(phProv, HashAlgorithmId, IntPtr.Zero, 0, out phHash))
                {
                    throw new Exception("CryptCreateHash error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            if (!CryptoApi.CryptHashData(phHash, data, data.Length, 0))
            {
                throw new Exception("CryptHashData error", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // Offers 128 bytes; CryptGetHashParam lowers pcHashLen to the count written and only
            // that many are copied, so a 32-byte hash yields a 32-byte array.
            var pbHashValue = new byte[128];
            int pcHashLen = pbHashValue.Length;
            // Get hash value.
            if (!CryptoApi.CryptGetHashParam(phHash, CryptoApi.HP_HASHVAL, pbHashValue, ref pcHashLen, 0))
            {
                throw new Exception("CryptGetHashParam error", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            var hashValue = new byte[pcHashLen];
            System.Array.Copy(pbHashValue, hashValue, pcHashLen);
            
            
            // Free resources.
            CryptoApi.CryptDestroyHash(phHash);
            return hashValue;
        }

        private static bool VerifySign(SafeCspHandle phProv, IntPtr phCert, byte[] data, byte[] sign)
        {
            // Hashes the data with the given provider, imports the public key of the native
            // context at phCert and returns the provider's verdict. A mismatched signature gives
            // false, while a failure to hash or import throws.
            IntPtr phHash = IntPtr.Zero;

            // Hash data
            if (!CryptoApi.CryptCreateHash(phProv, HashAlgorithmId, IntPtr.Zero, 0, out phHash))
            {
                throw new Exception("CryptCreateHash error", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            if (!CryptoApi.CryptHashData(phHash, data, data.Length, 0))
            {
                throw new Exception("CryptHashData error", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            
            // The X509Certificate2 handle points to a CERT_CONTEXT, and its pCertInfo leads to the
            // CERT_INFO that holds the subject public key info.
            var certContext = (CryptoApi.CERT_CONTEXT)Marshal.PtrToStructure(phCert, typeof(CryptoApi.CERT_CONTEXT));

            var info = (CryptoApi.CERT_INFO)Marshal.PtrToStructure(certContext.pCertInfo, typeof(CryptoApi.CERT_INFO));

            IntPtr hPublicKey = IntPtr.Zero;
            IntPtr ptrsubjectPublicKeyInfo = IntPtr.Zero;
            bool result;
            try
            {
                // CryptImportPublicKeyInfo takes a pointer, so the marshalled copy of the key info
                // goes into unmanaged memory that the finally block frees.
                ptrsubjectPublicKeyInfo =
                    Marshal.AllocHGlobal(Marshal.SizeOf(info.SubjectPublicKeyInfo));
                Marshal.StructureToPtr(info.SubjectPublicKeyInfo, ptrsubjectPublicKeyInfo, false);
    
                if (!CryptoApi.CryptImportPublicKeyInfo(phProv, PublicKeyEncodingType, ptrsubjectPublicKeyInfo, out hPublicKey))
                {
                    throw new Exception("CryptImportPublicKeyInfo error", new Win32Exception(Marshal.GetLastWin32Error()));
                }


                result = CryptoApi.CryptVerifySignature(phHash, sign, sign.Length, hPublicKey, null, 0);
            }
            finally
            {
                // Runs whether verification returned or the import threw, releasing the unmanaged
                // copy, the imported key and then the hash.
                if (ptrsubjectPublicKeyInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrsubjectPublicKeyInfo);
                if (hPublicKey != IntPtr.Zero)
                    CryptoApi.CryptDestroyKey(hPublicKey);
                CryptoApi.CryptDestroyHash(phHash);
            }
            return result;
        }

        public static bool VerifySign(X509Certificate2 certificate, byte[] data, byte[] sign, int defaultProviderType = 0)
        {
            // Acquiring this first handle is outside the try, so a provider that can't be acquired
            // throws to the caller instead of giving false.
            SafeCspHandle phProv = GetCspHandle(certificate, defaultProviderType);
            var result = false;
            
            // Any exception here counts as an unverified signature and moves on to the fallback.
            try
            {
                result = VerifySign(phProv, certificate.Handle, data, sign);
            }
            catch
            {
            }
            
            // Runs only for a certificate without a private key when no provider type was asked
            // for. GetCspHandle stops at the first type it can acquire, so the signature is
            // checked again against each of the three types in turn, stopping at the first
            // success.
            if (!result && !certificate.HasPrivateKey && defaultProviderType == 0)
            {
                try
                {
                    result = VerifySign(GetCspHandle(null, PrimaryProviderType), certificate.Handle, data, sign);
                }
                catch
                {
                }
                
                if (!result)
                {
                    try
                    {
                        result = VerifySign(GetCspHandle(null, SecondaryProviderType),
                            certificate.Handle, data, sign);
                    }
                    catch{
                    }
                }
                
                if (!result)
                {
                    try
                    {
                        result = VerifySign(GetCspHandle(null, TertiaryProviderType),
                            certificate.Handle, data, sign);
                    }
                    catch{
                    }
                }
            }
            
            return result;

        }

        /// <summary>
        /// Returns false on any failure, such as bad Base64, an unreadable certificate or CRL, or a
        /// provider error.
        /// </summary>
        public static bool VerifySign(string base64Signature, string base64Certificate, string base64Data, int providerType = 0, IEnumerable<byte[]> crlFiles = null)
        {
            try
            {
                var data = System.Convert.FromBase64String(base64Data);
                var certificate = new X509Certificate2(System.Convert.FromBase64String(base64Certificate));
                var sign = System.Convert.FromBase64String(base64Signature);

                // The CRL check runs first and short-circuits: a serial number found in any CRL
                // gives false without verifying, and with crlFiles null no revocation check is
                // made.
                return !(crlFiles != null && IsCertificateInCrls(certificate, crlFiles))
                       && VerifySign(certificate, data, sign, defaultProviderType: providerType);

            }
            catch 
            {
                return false;
            }
        }

        public static SafeCspHandle GetCspHandle(X509Certificate2 cert = null, int defaultProviderType = 0)
        {
            var phProv = SafeCspHandle.Null;
            
            // && binds tighter than ||, so this reads as a certificate with a private key, or an
            // explicit type. A keyed certificate's own provider type wins over
            // defaultProviderType; a keyless certificate with a type requested gets that type.
            if (cert != null && cert.HasPrivateKey || defaultProviderType != 0)
            {
                // Reading the provider type throws when the certificate has no key provider
                // property, and that exception reaches the caller.
                var providerType = cert != null && cert.HasPrivateKey
                    ? GetCertificateCspProviderType(cert.Handle)
                    : defaultProviderType;
                
                // CRYPT_VERIFYCONTEXT gives a context without a key container, which is enough for
                // hashing and public-key verification.
                if (!CryptoApi.CryptAcquireContext(
                    ref phProv,
                    null,
                    "",
                    providerType,
                    CryptoApi.CRYPT_VERIFYCONTEXT))
                {
                    throw new Exception("CryptAcquireContext error",
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }

                return phProv;
            }
            
            // With neither a keyed certificate nor a requested type, the primary, secondary and
            // tertiary types are tried in order, and the reported error comes from the tertiary
            // attempt.
            if (!CryptoApi.CryptAcquireContext(
                    ref phProv,
                    null,
                    "",
                    PrimaryProviderType,
                    CryptoApi.CRYPT_VERIFYCONTEXT))
            {
                if (!CryptoApi.CryptAcquireContext(
                    ref phProv,
                    null,
                    "",
                    SecondaryProviderType,
                    CryptoApi.CRYPT_VERIFYCONTEXT))
                {
                    if (!CryptoApi.CryptAcquireContext(
                            ref phProv,
                            null,
                            "",
                            TertiaryProviderType,
                            CryptoApi.CRYPT_VERIFYCONTEXT))
                        throw new Exception("GetCspHandle error",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }

            return phProv;
        }

        public static bool IsCertificateInCrls(X509Certificate2 certificate, IEnumerable<byte[]> crlFiles)
        {
            var result = false;
            // Stops at the first CRL that lists the serial number; an empty sequence gives false,
            // and a CRL that fails to parse throws out of this loop.
            foreach (var rgRawCrl in crlFiles)
            {
                if (IsCertificateInCrl(certificate, rgRawCrl))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public static bool IsCertificateInCrl(X509Certificate2 certificate, byte[] rgRawCrl)
        {
            var result = false;
            var phStore = IntPtr.Zero;
            var pCrlContext = IntPtr.Zero;

            // Default GCHandles report IsAllocated as false, so the finally block can tell which
            // pins were made before a failure.
            GCHandle gchpEncoded = new GCHandle();
            GCHandle gchpCryptoapiBlob = new GCHandle();

            try
            {
                //  получение указателя на crl
                gchpEncoded = GCHandle.Alloc(rgRawCrl, GCHandleType.Pinned);

                //  формируем массив
                CryptoApi.CRYPTOAPI_BLOB cryptoapiBlob = new CryptoApi.CRYPTOAPI_BLOB();
                // The blob points into the pinned CRL array, so the array has to stay pinned until
                // CryptQueryObject has used it; the pins are released only in finally.
                cryptoapiBlob.cbData = rgRawCrl.Length;
                cryptoapiBlob.pbData = gchpEncoded.AddrOfPinnedObject();

                //  получаем ук-ль на массив
                gchpCryptoapiBlob = GCHandle.Alloc(cryptoapiBlob, GCHandleType.Pinned);

                //  извлечение CRL из сообщения.
                if (false == CryptoApi.CryptQueryObject(
                    CryptoApi.CERT_QUERY_OBJECT_BLOB,
                    gchpCryptoapiBlob.AddrOfPinnedObject(),
                    CryptoApi.CERT_QUERY_CONTENT_FLAG_CRL,
                    QueryFormatFlagBinary,
                    0,
                    IntPtr.Zero,
                    IntPtr.Zero, //        &dwContentType,
                    IntPtr.Zero, //        &dwFormatType,
                    ref phStore,
                    IntPtr.Zero,
                    ref pCrlContext)
                )
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // pCrlContext receives the parsed CRL, and its pCrlInfo leads to the CRL_INFO that
                // holds the revoked entries.
                var crlContext =
                    (CryptoApi.CRL_CONTEXT)
                        Marshal.PtrToStructure(pCrlContext, typeof(CryptoApi.CRL_CONTEXT));

                var info =
                    (CryptoApi.CRL_INFO)
                        Marshal.PtrToStructure(crlContext.pCrlInfo, typeof(CryptoApi.CRL_INFO));

                result = IsCertificateInCrl(certificate, info);
            }
            finally
            {
                // Releases both pins, then the CRL context and the store that CryptQueryObject
                // opened, each only if it was obtained.
                if (gchpEncoded.IsAllocated)
                    gchpEncoded.Free();
                if (gchpCryptoapiBlob.IsAllocated)
                    gchpCryptoapiBlob.Free();
                if (pCrlContext != IntPtr.Zero)
                    CryptoApi.CertFreeCRLContext(pCrlContext);
                if (phStore != IntPtr.Zero)
                    CryptoApi.CertCloseStore(phStore, 0);
            }
            return result;
        }

        private static bool IsCertificateInCrl(X509Certificate2 certificate, CryptoApi.CRL_INFO stCrlInfo)
        {
            // Walks cCRLEntry native entries from rgCRLEntry, advancing by the marshalled size of
            // CRL_ENTRY each time.
            var pvNext = stCrlInfo.rgCRLEntry;
            for (var i = 0; i < stCrlInfo.cCRLEntry; ++i)
            {

                var sn = string.Empty;
                var crlEntry = (CryptoApi.CRL_ENTRY)Marshal.PtrToStructure(pvNext, typeof(CryptoApi.CRL_ENTRY));

                var pSn = crlEntry.SerialNumber.pbData;
                for (var t = 0; t < crlEntry.SerialNumber.cbData; t++)
                {
                    // The serial number blob holds its least significant byte first, so each byte,
                    // as two uppercase hex digits, is put in front. This gives the
                    // most-significant-first text that X509Certificate2.SerialNumber uses; for
                    // example, bytes 0A 01 give "0A" and then "010A".
                    sn = Marshal.ReadByte(pSn).ToString("X").PadLeft(2, '0') + sn;
                    pSn = new IntPtr(pSn.ToInt64() + Marshal.SizeOf(typeof(Byte)));
                }

                if (certificate.SerialNumber == sn) return true;

                pvNext = new IntPtr(pvNext.ToInt64() + Marshal.SizeOf(typeof(CryptoApi.CRL_ENTRY)));
            }

            return false;
        }

        public static byte[] Sign(IntPtr pSignerCert, byte[] data, string pin = "")
        {
            // Sign takes ownership of pSignerCert: on every path past this check the finally block
            // frees the context, so the caller must not use or free it afterwards.
            if (pSignerCert == IntPtr.Zero)
            {
                throw new Exception("CertFindCertificateInStore error", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            int dwKeySpec = 0;
            IntPtr phCryptProv = IntPtr.Zero;
            bool callerFreeProv = false;
            IntPtr hHash = IntPtr.Zero;
            try
            {
                // AcquireSilentFlag is passed only when a PIN is given, and that PIN is set on the
                // acquired provider right afterwards.
                if (!CryptoApi.CryptAcquireCertificatePrivateKey(
                    pSignerCert,
                    (!string.IsNullOrEmpty(pin)) ? AcquireSilentFlag : 0,
                    IntPtr.Zero,
                    ref phCryptProv,
                    ref dwKeySpec,
                    ref callerFreeProv))                
                {
                    throw new Exception("CryptAcquireCertificatePrivateKey error", new Win32Exception(Marshal.GetLastWin32Error()));
                }

                if (!String.IsNullOrEmpty(pin))
                {                
                    // The PIN is sent as UTF-8 bytes with a terminating zero byte, so "1234"
                    // becomes five bytes.
                    byte[] ppin = System.Text.Encoding.UTF8.GetBytes(pin + "\0");
                    if (!CryptoApi.CryptSetProvParam(phCryptProv, SignaturePinParam, ppin, 0))
                    {
                        throw new Exception("CryptSetProvParam error", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }

                if (!CryptoApi.CryptCreateHash(phCryptProv, HashAlgorithmId, IntPtr.Zero, 0, out hHash))
                {
                    throw new Exception("CryptCreateHash error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                if (!CryptoApi.CryptHashData(hHash, data, data.Length, 0))
                {
                    throw new Exception("CryptHashData error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                int len = 0;
                // The first call, with a null buffer, only reports the needed size in len. The
                // second fills the buffer and may lower len, which is why the result is copied out
                // at that length.
                if (!CryptoApi.CryptSignHash(hHash, dwKeySpec, IntPtr.Zero, 0, null, ref len))
                {
                    throw new Exception("CryptSignHash error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                var signatureBuffer = new byte[len];
                if (!CryptoApi.CryptSignHash(hHash, dwKeySpec, IntPtr.Zero, 0, signatureBuffer, ref len))
                {
                    throw new Exception("CryptSignHash error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                var signature = new byte[len];
                System.Array.Copy(signatureBuffer, signature, len);

                return signature;
            }
            finally
            {
                if (hHash != IntPtr.Zero) CryptoApi.CryptDestroyHash(hHash);
                // The provider is released only when CryptAcquireCertificatePrivateKey reported
                // that the caller must free it.
                if (callerFreeProv) CryptoApi.CryptReleaseContext(phCryptProv, 0);
                CryptoApi.CertFreeCertificateContext(pSignerCert);
            }
        }

        public static X509Certificate2 FindCertificate(string findType, object findValue)
        {
            // The parameterless X509Store opens the current user's personal store.
            var store = new X509Store();
            X509Certificate2 filteredCertificate;
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // findType must name an X509FindType member, such as "FindByThumbprint", and
                // findValue must suit that mode. With validOnly false, invalid certificates are
                // included too. With several matches the first one is returned; no match makes [0]
                // throw, which, like any other failure, returns null.
                filteredCertificate = store.Certificates.Find((X509FindType) Enum.Parse(typeof (X509FindType), findType), findValue, false)[0];
            }
            catch
            {
                filteredCertificate = null;
            }
            finally
            {
                store.Close();
            }
            return filteredCertificate;
        }

        /// <summary>
        /// Находит сертификат по идентификатору открытого ключа
        /// </summary>
        public static IntPtr FindCertificateByOpenKeyId(string openKeyId)
        {
            IntPtr hCollectionStore = IntPtr.Zero;
            IntPtr ptrPinnedArray = IntPtr.Zero;
            IntPtr ptrcryptoapiBlob = IntPtr.Zero;
            try
            {
                // Searches the "My" system store for the certificate whose key identifier equals
                // the decoded Base64, the form BaseCertificate.OpenKeyId holds. The returned
                // context belongs to the caller, and Sign frees it.
                hCollectionStore = CryptoApi.CertOpenSystemStore(IntPtr.Zero, "My");
                var pbData = System.Convert.FromBase64String(openKeyId);

                // The identifier bytes and the blob describing them are copied to unmanaged memory
                // so CertFindCertificateInStore can take a pointer; both are freed once the search
                // returns.
                ptrPinnedArray = Marshal.AllocHGlobal(pbData.Length);
                Marshal.Copy(pbData, 0, ptrPinnedArray, pbData.Length);
                
                var cryptoapiBlob = new CryptoApi.CRYPTOAPI_BLOB {cbData = pbData.Length, pbData = ptrPinnedArray };

                ptrcryptoapiBlob = Marshal.AllocHGlobal(Marshal.SizeOf(cryptoapiBlob));
                Marshal.StructureToPtr(cryptoapiBlob, ptrcryptoapiBlob, true);

                var pCertContext = CryptoApi.CertFindCertificateInStore(hCollectionStore, CryptoApi.CRYPT_ASN_ENCODING,
                    0, FindByKeyIdentifier, ptrcryptoapiBlob, IntPtr.Zero);
                if (pCertContext == IntPtr.Zero)
                {
                    throw new Exception("FindCertificateByOpenKeyId error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                
                return pCertContext;
            }
            finally
            {
                if (ptrcryptoapiBlob != IntPtr.Zero) Marshal.FreeHGlobal(ptrcryptoapiBlob);
                if (ptrPinnedArray != IntPtr.Zero) Marshal.FreeHGlobal(ptrPinnedArray);
            }
        }

        /// <summary>
        /// Получает идентификатор открытого ключа из дескриптора сертификата
        /// </summary>
        /// <returns>Идентификатор открытого ключа</returns>
        public static byte[] GetCertificateOpenKeyId(IntPtr handle)
        {
            // Offers a 128-byte buffer; the call sets keyIdentifierSize to the actual length and
            // only that much is copied, while a longer identifier makes the call fail and throw.
            var keyIdentifierSize = KeyIdentifierBufferSize;

            IntPtr ptrBuffer = IntPtr.Zero;
            try
            {
                ptrBuffer = Marshal.AllocHGlobal((int)keyIdentifierSize);
                if (CryptoApi.CertGetCertificateContextProperty(handle,
                    CryptoApi.CERT_KEY_IDENTIFIER_PROP_ID, ptrBuffer, ref keyIdentifierSize) == false)
                {
                    throw new Exception("GetCertificateOpenKeyId error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                var buffer = new byte[(int)keyIdentifierSize];
                Marshal.Copy(ptrBuffer, buffer, 0, (int)keyIdentifierSize);
                return buffer;
            }
            finally
            {
                if (ptrBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrBuffer);
            }
        }

        /// <summary>
        /// Получает тип поставщика службы криптографии для заданного сертификата
        /// </summary>
        public static int GetCertificateCspProviderType(IntPtr handle)
        {
            var pcbData = (uint)Marshal.SizeOf(typeof(CryptoApi.CRYPT_KEY_PROV_INFO));
            IntPtr prov = IntPtr.Zero;
            try
            {
                // The first call passes no buffer and only learns the property size, overwriting
                // the struct size in pcbData. The second call fills a buffer of that size, which
                // can be larger than the struct itself.
                if (!CryptoApi.CertGetCertificateContextProperty(
                    handle, CryptoApi.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref pcbData))
                {
                    // Fails for certificates with no key provider property; BaseCertificate
                    // swallows this, and GetCspHandle calls here only for certificates with a
                    // private key.
                    throw new Exception("GetCertificateCspProviderType error", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                prov = Marshal.AllocHGlobal((int)pcbData);
                if (!CryptoApi.CertGetCertificateContextProperty(
                    handle, CryptoApi.CERT_KEY_PROV_INFO_PROP_ID, prov, ref pcbData))
                {
                    throw new Exception("GetCertificateCspProviderType error", new Win32Exception(Marshal.GetLastWin32Error()));

                }
                var cspProperty = (CryptoApi.CRYPT_KEY_PROV_INFO)
                Marshal.PtrToStructure(prov, typeof(CryptoApi.CRYPT_KEY_PROV_INFO));
                // Only dwProvType is used from the marshalled struct.
                return (int)cspProperty.dwProvType;
            }
            finally
            {
                if (prov != IntPtr.Zero)
                    Marshal.FreeHGlobal(prov);
            }
        }
    }
}
