/*
 * Carries a document with its signature, a parsed certificate, a validity flag and two search
 * strings, and has no logic.
 */
using System;

namespace CALVALIN.Crypto.Classes
{
    public class SignedDocument
    {
        public SignedDocument()
        {
        }

        public Int64 Id { get; set; }
        public string Doc { get; set; }
        public bool SignIsValid { get; set; }
        public ExtendedCertificate Certificate { get; set; }
        public string Signature { get; set; }
        public string FindType { get; set; }
        public string FindValue { get; set; }
    }
}
