using System;
using System.Security.Cryptography.X509Certificates;

namespace CALVALIN.Crypto.Classes
{
    public class SigPerson
    {
        private const string NameAndPatrynomicIdentifier = "OID.2.5.4.41=";
        private const string NameAndPatrynomicIdentifier2 = "Имя, Отчество=";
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
            if (forIssuer) return;
            try
            {
                var str = certificate.SubjectName.Name;
                if (str.IndexOf(SurnameIdentifier) == -1 || (str.IndexOf(NameAndPatrynomicIdentifier) == -1 &&
                    str.IndexOf(NameAndPatrynomicIdentifier2) == -1)) return;
                var secondIndex = str.IndexOf(SurnameIdentifier) + SurnameIdentifier.Length;
                var secondIndex1 = str.IndexOf(",", secondIndex);
                if(secondIndex1 == -1) secondIndex1 = str.Length;
                var lastName = str.Substring(secondIndex, secondIndex1 - secondIndex);
                secondIndex = str.IndexOf(NameAndPatrynomicIdentifier);
                if(secondIndex == -1) secondIndex = str.IndexOf(NameAndPatrynomicIdentifier2) + NameAndPatrynomicIdentifier2.Length;
                else secondIndex += NameAndPatrynomicIdentifier.Length;
                secondIndex1 = str.IndexOf(",", secondIndex); 
                if(secondIndex1 == -1) secondIndex1 = str.Length;
                var name = str.Substring(secondIndex, secondIndex1 - secondIndex);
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
