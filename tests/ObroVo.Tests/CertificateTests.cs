using System;
using System.IO;
using System.Linq;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Job L8: certificates from the files test.sh makes with openssl, read back, written and put into a store.</summary>
    public class CertificateTests
    {
        [Fact]
        public void L8_CertificatesFromFilesNamesExtensionsAndStore()
        {
            SSLFTPCertificate cer = SSLFTPCertificate.CreateFromFile(FtpsTests.CertFile("server.cer"));
            SSLFTPCertificate pem = SSLFTPCertificate.CreateFromFile(FtpsTests.CertFile("server.pem"));
            SSLFTPCertificate pfx = SSLFTPCertificate.CreateFromFile(FtpsTests.CertFile("client.pfx"), "pfx-pass");
            Assert.Equal(cer, pem);
            Assert.NotEqual(cer, pfx);
            Assert.Equal("localhost", cer.Name);
            SSLFTPDistinguishedName dn = cer.SubjectName;
            Assert.Equal(new[] { "localhost", "ObroVo Test", "FTPS", "Testtown", "Teststate", "DE" },
                new[] { dn.CommonName, dn.OrganizationName, dn.OrganizationalUnitName, dn.LocalityName, dn.StateOrProvinceName, dn.CountryName });
            Assert.Contains("CN=localhost", cer.IssuerName);
            Assert.InRange(cer.ExpirationDate - cer.EffectiveDate, TimeSpan.FromDays(29), TimeSpan.FromDays(31));
            Assert.Equal("1.2.840.113549.1.1.1", cer.KeyAlgorithm);
            SSLFTPExtension keyUsage = cer.Extensions.Single(x => x.OID == "2.5.29.15");
            Assert.True(keyUsage.IsCritical);
            Assert.Equal(new byte[] { 3, 2, 5, 0xa0 }, keyUsage.Value);
            Assert.Equal(cer.SerialNumberString, cer.Chain[0].SerialNumberString);
            Assert.Null(cer.PrivateKey);
            Assert.Equal("obrovo client", pfx.Name);
            Assert.NotNull(pfx.PrivateKey);
            Assert.Throws<SSLFTPException>(() => SSLFTPCertificate.CreateFromFile(FtpsTests.CertFile("client.pvk")));

            // written as PEM, CER and PKCS#12 (with the key) and read again
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            pfx.WriteToPEM(tmp + ".pem");
            pfx.WriteToCER(tmp + ".cer");
            Assert.Equal(pfx, SSLFTPCertificate.CreateFromPEM(tmp + ".pem"));
            Assert.Equal(pfx, SSLFTPCertificate.CreateFromCER(tmp + ".cer"));
            SSLFTPCertificate again = SSLFTPCertificate.CreateFromPFX(pfx.GetPFXBuffer("pw", true), "pw");
            Assert.NotNull(again.PrivateKey);
            Assert.Null(SSLFTPCertificate.CreateFromPFX(pfx.GetPFXBuffer("pw", false), "pw").PrivateKey);
            File.Delete(tmp + ".pem");
            File.Delete(tmp + ".cer");

            // into the current user's personal store and out again (the client certificate is new each run)
            SSLFTPCertificate.ImportIntoStore(pfx, SSLFTPStoreLocation.CurrentUser, SSLFTPStoreName.CurrentUser);
            Assert.Contains(pfx, SSLFTPCertificate.GetCertificates(SSLFTPStoreLocation.CurrentUser, SSLFTPStoreName.CurrentUser));
            SSLFTPCertificate.RemoveFromStore(pfx, SSLFTPStoreLocation.CurrentUser, SSLFTPStoreName.CurrentUser);
            Assert.DoesNotContain(pfx, SSLFTPCertificate.GetCertificates(SSLFTPStoreLocation.CurrentUser, SSLFTPStoreName.CurrentUser));
        }
    }
}
