/*
 * Gathers the five name forms X509Certificate2.GetNameInfo reports for either the subject or the
 * issuer. For the subject only, it also builds FullName from the surname and given-name attributes
 * in the distinguished-name text. Any failure while building FullName is swallowed and leaves it
 * null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CALVALIN.Crypto.Classes
{
    public class SigPerson
    {
        private const string NameAndPatronymicIdentifier = "OID.2.5.4.41=";
        private const string LocalizedNameAndPatronymicIdentifier = "Имя, Отчество=";
        private const string SurnameIdentifier = "SN=";

        public SigPerson()
        {
        }

        public SigPerson(X509Certificate2 certificate, bool forIssuer)
        {
            DnsName = certificate.GetNameInfo(X509NameType.DnsName, forIssuer);
            EmailName = certificate.GetNameInfo(X509NameType.EmailName, forIssuer);
            SimpleName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer);
            UpnName = certificate.GetNameInfo(X509NameType.UpnName, forIssuer);
            UrlName = certificate.GetNameInfo(X509NameType.UrlName, forIssuer);
            // FullName is built only for the subject, so issuer instances keep it null.
            if (forIssuer) return;
            try
            {
                var str = certificate.SubjectName.Name;
                // Both the surname label and one of the two given-name labels must appear,
                // otherwise FullName stays null; the plain OID label is preferred over the
                // localized one.
                if (str.IndexOf(SurnameIdentifier) == -1 || (str.IndexOf(NameAndPatronymicIdentifier) == -1 &&
                    str.IndexOf(LocalizedNameAndPatronymicIdentifier) == -1)) return;
                // Each value runs from just after its label to the next comma or the end of the
                // text. Example: "CN=X, SN=Aaa, OID.2.5.4.41=Bbb Ccc, C=RU" gives "Aaa" and "Bbb
                // Ccc", so FullName is "Aaa Bbb Ccc".
                var startIndex = str.IndexOf(SurnameIdentifier) + SurnameIdentifier.Length;
                var endIndex = str.IndexOf(",", startIndex);
                if(endIndex == -1) endIndex = str.Length;
                var lastName = str.Substring(startIndex, endIndex - startIndex);
                startIndex = str.IndexOf(NameAndPatronymicIdentifier);
                if(startIndex == -1) startIndex = str.IndexOf(LocalizedNameAndPatronymicIdentifier) + LocalizedNameAndPatronymicIdentifier.Length;
                else startIndex += NameAndPatronymicIdentifier.Length;
                endIndex = str.IndexOf(",", startIndex); 
                if(endIndex == -1) endIndex = str.Length;
                var name = str.Substring(startIndex, endIndex - startIndex);
                FullName = string.Format("{0} {1}", lastName, name);
            }
            catch { }
        }

        public string DnsName { get; set; }
        public string EmailName { get; set; }
        public string SimpleName { get; set; }
        public string UpnName { get; set; }
        public string UrlName { get; set; }
        public string FullName { get; set; }
    }
}
