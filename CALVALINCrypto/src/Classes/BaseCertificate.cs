/*
 * Reads an X.509 certificate, given as Base64 text, raw bytes or an X509Certificate2, into plain
 * properties. It stores UTC validity dates, subject and issuer names through SigPerson, the key
 * identifier and provider type read through SignerHelper, and a code taken from one of two
 * extensions. The string and byte overloads convert their input and pass it to the virtual
 * X509Certificate2 overload, so a subclass that overrides that one method sees every input form.
 * Parsing reports failure as false, and the constructors turn that into an exception.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CALVALIN.CryptoAPI;

namespace CALVALIN.Crypto.Classes
{
    public class BaseCertificate
    {
        private const string IdentityCodeExtensionOid = "1.3.6.1.4.1.12656.106.101";
        private const string ExtendedIdentityCodeExtensionOid = "1.2.112.1.2.1.1.1.1.2";
        private const string SubjectKeyIdentifierOid = "2.5.29.14";

        public BaseCertificate()
        {
        }

        /// <summary>
        /// Malformed Base64 or certificate bytes throw their own exception before any field is
        /// read, because those conversions sit outside a try block; only failures while reading
        /// fields lead to this message.
        /// </summary>
        public BaseCertificate(string base64StringCertificate)
        {
            if (!ParseCertificate(base64StringCertificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        public BaseCertificate(byte[] certificate)
        {
            if (!ParseCertificate(certificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        public BaseCertificate(X509Certificate2 certificate)
        {
            if (!ParseCertificate(certificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        /// <summary>
        /// Throws NullReferenceException until a parse has set Subject, e.g. on an instance from
        /// the parameterless constructor; IssuerName behaves the same way with Issuer.
        /// </summary>
        public string SubjectName { get { return Subject.SimpleName; }}
        public string IssuerName { get { return Issuer.SimpleName; } }    
        public SigPerson Subject { get; set; }
        public SigPerson Issuer { get; set; }
        public string Thumbprint { get; set; }
        public string SerialNumber { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public X509SubjectKeyIdentifierExtension PublicKey { get; set; }
        public string OpenKeyId { get; set; }
        public string IdentityCode { get; set; }
        public bool HasPrivateKey { get; set; }
        public int? ProviderType { get; set; }

        protected bool ParseCertificate(string base64StringCertificate)
        {
            return ParseCertificate(Convert.FromBase64String(base64StringCertificate));
        }

        protected bool ParseCertificate(byte[] certificate)
        {
            return ParseCertificate(new X509Certificate2(certificate));
        }

        protected virtual bool ParseCertificate(X509Certificate2 certificate)
        {
            try
            {
                Thumbprint = certificate.Thumbprint;
                SerialNumber = certificate.SerialNumber;
                NotBefore = certificate.NotBefore.ToUniversalTime();
                NotAfter = certificate.NotAfter.ToUniversalTime();
                Subject = new SigPerson(certificate, false);
                Issuer = new SigPerson(certificate, true);
                // Stores the key identifier property as Base64, the text
                // SignerHelper.FindCertificateByOpenKeyId decodes back; if the property can't be
                // read, the exception makes the whole parse return false.
                OpenKeyId = Convert.ToBase64String(SignerHelper.GetCertificateOpenKeyId(certificate.Handle));
                HasPrivateKey = certificate.HasPrivateKey;
                // Failing to read the provider type, as for a certificate with no key provider
                // property, is swallowed and leaves ProviderType null instead of failing the
                // parse.
                try
                {
                    ProviderType =
                        SignerHelper.GetCertificateCspProviderType(
                            certificate.Handle);
                }
                catch
                {
                }

                var extensions = certificate.Extensions.GetEnumerator();
                while (extensions.MoveNext())
                {
                    var ext = extensions.Current;
                    if (ext.Oid.Value == IdentityCodeExtensionOid ||
                        ext.Oid.Value == ExtendedIdentityCodeExtensionOid)
                    {
                        // Skips the first two bytes of the extension value and decodes the next 18
                        // as big-endian UTF-16, giving 9 characters; a value shorter than 20 bytes
                        // throws and makes the parse return false.
                        IdentityCode = System.Text.Encoding.BigEndianUnicode.GetString(ext.RawData, 2, 18);
                        // Leaving the loop here means a subject key identifier extension listed
                        // after the code extension is never read, and PublicKey stays null.
                        break;
                    }
                    else if (ext.Oid.Value == SubjectKeyIdentifierOid)
                        PublicKey = (X509SubjectKeyIdentifierExtension)ext;
                    
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
