/*
 * Adds the certificate's own encoding, as Base64 text, to the base parse, and fills it only after
 * the base parse succeeds.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CALVALIN.Crypto.Classes
{
    public class ExtendedCertificate : BaseCertificate
    {
        public ExtendedCertificate()
        {
        }

        /// <summary>
        /// Chains to the parameterless base constructor, so parsing runs once and goes through the
        /// override below.
        /// </summary>
        public ExtendedCertificate(string base64StringCertificate)
        {
            if (!ParseCertificate(base64StringCertificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        public ExtendedCertificate(byte[] certificate)
        {
            if (!ParseCertificate(certificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        public ExtendedCertificate(X509Certificate2 certificate)
        {
            if (!ParseCertificate(certificate))
            {
                throw new Exception("Certificate can't be parsed");
            }
        }

        public string Certificate { get; private set; }

        protected override bool ParseCertificate(X509Certificate2 certificate)
        {
            try
            {
                if (!base.ParseCertificate(certificate))
                {
                    return false;
                }

                // Exporting as X509ContentType.Cert gives the certificate alone, with no private
                // key. An export failure returns false even though the base properties are already
                // filled.
                Certificate = Convert.ToBase64String(
                    certificate.Export(X509ContentType.Cert));

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
