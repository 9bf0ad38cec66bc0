/*
 * Loads a server certificate from CER, PEM and PFX files and checks that the wrapper reads its
 * names, dates, key algorithm and extensions. It writes a certificate back out in each form, moves
 * it into the current user's store and out again, and confirms that generated certificates carry
 * their names, dates, extensions and a working key pair. Equality between wrappers is what links
 * most steps, since each round trip is judged by comparing the copy with the original. The class
 * shares the AppData collection with the settings tests, so none of them run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EnterpriseDT.Mentalis.Security.Tools;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Job L8: certificates from the files test.sh makes with openssl, read back, written and put into a store.</summary>
    [Collection("AppData")]
    public class CertificateTests
    {
        [Fact]
        public void L8_CertificatesFromFilesNamesExtensionsAndStore()
        {
            // The same certificate in binary and PEM form must compare equal, while the PFX holds
            // a different certificate.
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
            // The validity period is checked loosely, between 29 and 31 days.
            Assert.InRange(cer.ExpirationDate - cer.EffectiveDate, TimeSpan.FromDays(29), TimeSpan.FromDays(31));
            Assert.Equal("1.2.840.113549.1.1.1", cer.KeyAlgorithm);
            // Single also requires that exactly one extension carries this OID.
            SSLFTPExtension keyUsage = cer.Extensions.Single(x => x.OID == "2.5.29.15");
            Assert.True(keyUsage.IsCritical);
            // The raw bytes of the extension value, compared byte for byte.
            Assert.Equal(new byte[] { 3, 2, 5, 0xa0 }, keyUsage.Value);
            // The chain starts with the certificate itself.
            Assert.Equal(cer.SerialNumberString, cer.Chain[0].SerialNumberString);
            Assert.Null(cer.PrivateKey);
            Assert.Equal("obrovo client", pfx.Name);
            Assert.NotNull(pfx.PrivateKey);
            // A key-only file is not a certificate, and the wrapper reports this with its own
            // exception type.
            Assert.Throws<SSLFTPException>(() => SSLFTPCertificate.CreateFromFile(FtpsTests.CertFile("client.pvk")));

            // written as PEM, CER and PKCS#12 (with the key) and read again
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            pfx.WriteToPEM(tmp + ".pem");
            pfx.WriteToCER(tmp + ".cer");
            // Both written forms read back equal to the certificate they came from.
            Assert.Equal(pfx, SSLFTPCertificate.CreateFromPEM(tmp + ".pem"));
            Assert.Equal(pfx, SSLFTPCertificate.CreateFromCER(tmp + ".cer"));
            // The boolean decides whether the private key goes into the PKCS#12 buffer: true keeps
            // it, false leaves only the certificate.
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

        /// <summary>Job L8: a certificate generated (key pair and self-signed certificate), its names, dates and extensions read back and its key used.</summary>
        [Fact]
        public void L8_GeneratedCertificateNamesDatesExtensionsAndKey()
        {
            // Later these are compared with the certificate's dates converted to UTC, so Generate
            // is expected to take them as UTC.
            DateTime start = new DateTime(2026, 1, 2, 3, 4, 5), end = start.AddDays(30);
            SSLFTPCertificate gen = SSLFTPCertificate.Generate("gen, \"x\"", "ObroVo Test", "Certs", "1 Main St", "Testtown", "Teststate", "DE", start, end, 1024);
            SSLFTPDistinguishedName dn = gen.SubjectName;
            Assert.Equal(new[] { "gen, \"x\"", "ObroVo Test", "Certs", "1 Main St", "Testtown", "Teststate", "DE" },
                new[] { dn.CommonName, dn.OrganizationName, dn.OrganizationalUnitName, dn.StreetAddress, dn.LocalityName, dn.StateOrProvinceName, dn.CountryName });
            // Self-signed: the subject and the issuer are the same name.
            Assert.Equal(gen.GetX509().Subject, gen.GetX509().Issuer);
            Assert.Equal(new[] { start, end }, new[] { gen.EffectiveDate.ToUniversalTime(), gen.ExpirationDate.ToUniversalTime() });
            // Generate adds no extensions of its own.
            Assert.Empty(gen.Extensions);

            // the private key goes out and in with a PFX buffer and signs what the public key verifies
            SSLFTPCertificate loaded = SSLFTPCertificate.CreateFromPFX(gen.GetPFXBuffer("pw", true), "pw");
            Assert.Equal(gen, loaded);
            // Signing with the key from the PFX and verifying with the original public key proves
            // that the key pair survived the buffer.
            byte[] data = Encoding.ASCII.GetBytes("signed"), signature = loaded.PrivateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True(gen.PublicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal(1024, gen.PublicKey.KeySize);

            // the extensions and signature algorithm the generator is given, and a name it can't encode
            CertificateSettings settings = new CertificateSettings();
            settings.Extensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            settings.Extensions.Add(new X509BasicConstraintsExtension(true, true, 0, false));
            // The name mixes ";" and "," separators and a "+" pair.
            X509Certificate2 ca = X509CertificateGenerator.Create(1024, "CN=ca; OU=a+O=b, E=ca@localhost", settings);
            Assert.Equal("E=ca@localhost, O=b, OU=a, CN=ca", ca.Subject);
            // Four attributes form three RDNs, because OU and O joined by "+" share one RDN.
            Assert.Equal(3, Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(ca.SubjectName.RawData).Count);
            // The OID of the signature algorithm the generator uses by default.
            Assert.Equal("1.2.840.113549.1.1.11", ca.SignatureAlgorithm.Value);
            // The settings' extensions are copied with their criticality and flags.
            Assert.True(((X509KeyUsageExtension)ca.Extensions["2.5.29.15"]).Critical);
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, ((X509KeyUsageExtension)ca.Extensions["2.5.29.15"]).KeyUsages);
            Assert.True(((X509BasicConstraintsExtension)ca.Extensions["2.5.29.19"]).CertificateAuthority);
            Assert.True(ca.HasPrivateKey);
            // An unterminated quote cannot be encoded, and the exception names the issuer name.
            Assert.Contains("issuer name", Assert.Throws<CryptographicException>(() => X509CertificateGenerator.Create(1024, "CN=\"open", settings)).Message);

            // for a caller's key, here one not used yet (ephemeral): the certificate carries that key
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
            X509Certificate2 own = X509CertificateGenerator.Create(key, "CN=own", settings);
            // Equal moduli show that the certificate holds the caller's public key and no new one.
            Assert.Equal(key.ExportParameters(false).Modulus, own.GetRSAPublicKey().ExportParameters(false).Modulus);
        }
    }
}
