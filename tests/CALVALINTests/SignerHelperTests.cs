/*
 * Tests SignerHelper and ExtendedCertificate against a fresh authority and signer built by
 * StoreCertificate. xUnit creates a new class instance per test, so each test adds its own signer
 * to the user store and Dispose removes it. The tests cover hashing, lookup by thumbprint, the
 * description fields, signing through a key identifier with verification by .NET's RSA, and CRL
 * checks. The assembly attribute stops test classes from running in parallel, so this class and
 * the server tests never touch the store at the same time.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CALVALIN.Crypto;
using CALVALIN.Crypto.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALVALIN.Tests
{
    public sealed class SignerHelperTests : IDisposable
    {
        private readonly StoreCertificate _store = new StoreCertificate();
        private readonly byte[] _data = Encoding.UTF8.GetBytes("document to sign");

        public void Dispose()
        {
            _store.Dispose();
        }

        /// <summary>
        /// Lookup by thumbprint is the shared way to get the signer back from the store, private
        /// key included.
        /// </summary>
        private X509Certificate2 FromStore()
        {
            return SignerHelper.FindCertificate("FindByThumbprint", _store.Signer.Thumbprint);
        }

        [Fact]
        public void GetHashGivesSha256OfTheData()
        {
            Assert.Equal(SHA256.HashData(_data), SignerHelper.GetHash(_data));
        }

        [Fact]
        public void FindCertificateFindsByThumbprintAndGivesNullForAnUnknownFindType()
        {
            var found = FromStore();

            Assert.Equal(_store.Signer.Thumbprint, found.Thumbprint);
            Assert.True(found.HasPrivateKey);
            // An unknown find type gives null rather than throwing.
            Assert.Null(SignerHelper.FindCertificate("FindByNothing", _store.Signer.Thumbprint));
        }

        [Fact]
        public void ExtendedCertificateDescribesTheStoreCertificate()
        {
            var certificate = new ExtendedCertificate(FromStore());
            var keyIdentifier = (X509SubjectKeyIdentifierExtension)_store.Signer.Extensions["2.5.29.14"];
            var base64 = Convert.ToBase64String(_store.Signer.RawData);

            Assert.Equal(Convert.ToBase64String(keyIdentifier.SubjectKeyIdentifierBytes.ToArray()), certificate.OpenKeyId);
            Assert.Equal(420, certificate.ProviderType);
            // The names are the CN values of the two certificates, and the identity code is the
            // string StoreCertificate writes into its extension.
            Assert.Equal("Test Signer", certificate.SubjectName);
            Assert.Null(certificate.Subject.FullName);
            Assert.Equal("Test CA", certificate.IssuerName);
            Assert.Equal("123456789", certificate.IdentityCode);
            Assert.Equal(base64, certificate.Certificate);
            // Building an ExtendedCertificate from the base64 DER must give back the same base64.
            Assert.Equal(base64, new ExtendedCertificate(base64).Certificate);
        }

        [Fact]
        public void SignWithTheKeyFoundByOpenKeyIdVerifiesWithThePublicKey()
        {
            var certificate = new ExtendedCertificate(FromStore());

            // The handle found by OpenKeyId is passed straight to Sign, and the result must verify
            // under SHA-256 with PKCS#1 v1.5 padding.
            var signature = SignerHelper.Sign(SignerHelper.FindCertificateByOpenKeyId(certificate.OpenKeyId), _data);

            Assert.True(_store.Signer.GetRSAPublicKey().VerifyData(_data, signature, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1));
            Assert.ThrowsAny<Exception>(() => SignerHelper.FindCertificateByOpenKeyId(Convert.ToBase64String(new byte[20])));
        }

        [Fact]
        public void RevokedCertificateIsFoundInTheCrlAndDoesNotVerify()
        {
            // Both CRLs are signed by Authority with CRL numbers 1 and 2; the first lists the
            // signer's serial and the second lists nothing.
            var revoking = new CertificateRevocationListBuilder();
            revoking.AddEntry(_store.Signer);
            var nextUpdate = DateTimeOffset.UtcNow.AddDays(7);
            var crl = revoking.Build(_store.Authority, 1, nextUpdate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var empty = new CertificateRevocationListBuilder().Build(_store.Authority, 2, nextUpdate,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var signature = SignerHelper.Sign(SignerHelper.FindCertificateByOpenKeyId(new ExtendedCertificate(FromStore()).OpenKeyId), _data);

            Assert.True(SignerHelper.IsCertificateInCrl(_store.Signer, crl));
            // The authority's own serial is not listed, so it must not be found.
            Assert.False(SignerHelper.IsCertificateInCrl(_store.Authority, crl));
            // A certificate counts as listed if any CRL in the array lists it, even when an empty
            // CRL comes first.
            Assert.True(SignerHelper.IsCertificateInCrls(_store.Signer, new[] { empty, crl }));
            Assert.False(SignerHelper.IsCertificateInCrls(_store.Signer, new[] { empty }));
            // The signature is genuine, so the false result is expected to come from the signer's
            // entry in crl.
            Assert.False(SignerHelper.VerifySign(Convert.ToBase64String(signature),
                Convert.ToBase64String(_store.Signer.RawData), Convert.ToBase64String(_data), 0, new[] { crl }));
        }
    }
}
