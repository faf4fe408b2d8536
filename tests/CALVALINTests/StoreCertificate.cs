/*
 * Builds a two-level chain in memory when constructed: a self-signed authority and a signer issued
 * by it. It then installs the signer with its private key in the current user's personal store,
 * and Dispose removes it; the authority is never stored. Both certificates carry a subject key
 * identifier, and the signer also carries an extra extension holding "123456789".
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CALVALIN.Tests
{
    /// <summary>
    /// A certificate authority and a signer certificate issued by it, the signer with its private key
    /// in X509Store (CurrentUser, My) until disposed.
    /// </summary>
    public sealed class StoreCertificate : IDisposable
    {
        public X509Certificate2 Authority { get; }
        public X509Certificate2 Signer { get; }

        public StoreCertificate()
        {
            // Backdating NotBefore by a day makes both certificates valid as soon as they are
            // built.
            var from = DateTimeOffset.UtcNow.AddDays(-1);
            var authorityRequest = NewRequest("CN=Test CA");
            // The critical CA flag with no path length limit, plus KeyCertSign and CrlSign, lets
            // the authority issue the signer and the CRLs built in the tests.
            authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            authorityRequest.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            Authority = authorityRequest.CreateSelfSigned(from, from.AddYears(1));

            var key = RSA.Create(2048);
            var request = NewRequest("CN=Test Signer", key);
            // The value is a tag byte, then the length 18, which is the byte count of nine
            // characters in big-endian UTF-16, then those bytes.
            var identityCode = new byte[] { 0x1E, 18 }.Concat(Encoding.BigEndianUnicode.GetBytes("123456789"));
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.12656.106.101", identityCode.ToArray(), false));
            // The signer's thirty days lie inside the authority's year. Create returns the
            // certificate without a key, so CopyWithPrivateKey attaches the RSA key used for the
            // request.
            Signer = request.Create(Authority, from, from.AddDays(30), new byte[] { 0x3A, 0x01, 0x5C, 0x7E })
                .CopyWithPrivateKey(key);

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(Signer);
            }
        }

        private static CertificateRequest NewRequest(string subject, RSA key = null)
        {
            var request = new CertificateRequest(subject, key ?? RSA.Create(2048), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            // The identifier is derived from the request's public key, and for the signer it is
            // what OpenKeyId is compared against.
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            return request;
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Remove matches this exact certificate, so other entries in the store stay.
                store.Remove(Signer);
            }
        }
    }
}
