using System;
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
}
