using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace EnterpriseDT.Mentalis.Security.Tools
{
    /// <summary>Validity period, extensions and creation flags of a certificate X509CertificateGenerator makes.</summary>
    public class CertificateSettings
    {
        private DateTime startDate = DateTime.Now;
        private DateTime endDate = DateTime.Now.AddYears(1);
        private X509ExtensionCollection extensions = new X509ExtensionCollection();

        public DateTime StartDate { get { return startDate; } set { startDate = value; } }

        public DateTime EndDate { get { return endDate; } set { endDate = value; } }

        public X509ExtensionCollection Extensions { get { return extensions; } set { extensions = value; } }

        /// <summary>
        /// The CertCreateSelfSignCertificate flags: none (not CERT_CREATE_SELFSIGN_NO_SIGN or
        /// NO_KEY_INFO), so the certificate is signed and linked to its key container.
        /// </summary>
        public int GetFlags()
        {
            return 0;
        }
    }

    /// <summary>Creates a self-signed certificate whose name holds the given parts (empty ones left out).</summary>
    internal static class CertificateGenerator
    {
        public static X509Certificate2 Create(string commonName, string organizationName, string organizationUnitName,
            string street, string locality, string state, string country, DateTime startTime, DateTime endTime, int keySize)
        {
            string[] rdn = { "CN", commonName, "O", organizationName, "OU", organizationUnitName, "STREET", street, "L", locality, "S", state, "C", country };
            StringBuilder issuer = new StringBuilder();
            for (int i = 0; i < rdn.Length; i += 2)
                if (!string.IsNullOrEmpty(rdn[i + 1]))
                    issuer.Append(issuer.Length > 0 ? ", " : "").Append(rdn[i]).Append("=\"").Append(rdn[i + 1].Replace("\"", "\"\"")).Append('"');
            CertificateSettings settings = new CertificateSettings();
            settings.StartDate = startTime;
            settings.EndDate = endTime;
            return X509CertificateGenerator.Create(keySize, issuer.ToString(), settings);
        }
    }
}
