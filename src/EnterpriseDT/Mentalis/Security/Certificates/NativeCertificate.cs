using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Mentalis.Security.Certificates
{
    /// <summary>Result of checking a certificate and its chain.</summary>
    public enum CertificateStatus { ValidCertificate = 0, Expired, UntrustedRoot, InvalidChain, Revoked, CNNotMatch }

    /// <summary>The system certificate store locations.</summary>
    public enum StoreLocation { CurrentUser, CurrentUserGroupPolicy, LocalMachine, LocalMachineEnterprise, LocalMachineGroupPolicy, Services, Users }

    /// <summary>
    /// An X.509 certificate (with its private key if one is known): loading from and writing to
    /// CER, PEM, PFX and PVK files, and reading its fields. Stands on X509Certificate2.
    /// </summary>
    public class NativeCertificate : IDisposable
    {
        private X509Certificate2 cert;

        /// <param name="cert">The certificate, copied when <paramref name="duplicate"/> is true.</param>
        public NativeCertificate(X509Certificate2 cert, bool duplicate)
        {
            this.cert = duplicate ? new X509Certificate2(cert) : cert;
        }

        public NativeCertificate(X509Certificate2 cert) : this(cert, false)
        {
        }

        #region Loading and writing

        /// <summary>Reads a DER-encoded certificate.</summary>
        public static NativeCertificate FromCerFile(string file)
        {
            return new NativeCertificate(new X509Certificate2(File.ReadAllBytes(file)));
        }

        /// <summary>Reads the first certificate of a PEM file.</summary>
        public static NativeCertificate FromPemFile(string file)
        {
            string text = File.ReadAllText(file);
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            int b = text.IndexOf(begin), e = b < 0 ? -1 : text.IndexOf(end, b);
            if (e < 0)
                throw new CryptographicException("No PEM certificate in " + file);
            b += begin.Length;
            return new NativeCertificate(new X509Certificate2(Convert.FromBase64String(text.Substring(b, e - b))));
        }

        public static NativeCertificate FromPfxFile(string file, string password)
        {
            return FromPfxFile(file, password, false);
        }

        public static NativeCertificate FromPfxFile(string file, string password, bool exportable)
        {
            return FromPfxBlob(File.ReadAllBytes(file), password, exportable);
        }

        /// <summary>
        /// Reads a PKCS#12 buffer. Mono reads only the older encryptions (3DES/RC2); other
        /// files (e.g. AES with PBKDF2) are re-encoded with 3DES by BouncyCastle first.
        /// </summary>
        public static NativeCertificate FromPfxBlob(byte[] pfx, string password, bool exportable)
        {
            X509KeyStorageFlags flags = exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
            try
            {
                return new NativeCertificate(new X509Certificate2(pfx, password, flags));
            }
            catch (CryptographicException)
            {
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                store.Load(new MemoryStream(pfx), (password ?? "").ToCharArray());
                MemoryStream legacy = new MemoryStream();
                store.Save(legacy, (password ?? "").ToCharArray(), new SecureRandom());
                return new NativeCertificate(new X509Certificate2(legacy.ToArray(), password, flags));
            }
        }

        /// <summary>Attaches the private key of a PVK file (see AssociateWithPrivateKey).</summary>
        public void SetPrivateKeyFile(string pvkFile, string password)
        {
            AssociateWithPrivateKey(pvkFile, password, false);
        }

        /// <summary>
        /// Attaches the private key of a PVK file (a header, then the key as a Windows
        /// PRIVATEKEYBLOB, RC4-encrypted with SHA1(salt + password) when the header says so).
        /// The key is held in memory, so it is always exportable.
        /// </summary>
        public void AssociateWithPrivateKey(string pvkFile, string password, bool exportable)
        {
            byte[] pvk = File.ReadAllBytes(pvkFile);
            if (pvk.Length < 24 || BitConverter.ToUInt32(pvk, 0) != 0xb0b5f11e)
                throw new CryptographicException(pvkFile + " is not a PVK file");
            int encrypted = BitConverter.ToInt32(pvk, 12);
            int saltLen = BitConverter.ToInt32(pvk, 16), keyLen = BitConverter.ToInt32(pvk, 20);
            byte[] blob = new byte[keyLen];
            Array.Copy(pvk, 24 + saltLen, blob, 0, keyLen);
            if (encrypted != 0)
            {
                // The blob header (8 bytes) is clear; the rest is RC4 with a 128-bit key, or a
                // 40-bit one (the rest zeroed) in files written by older tools.
                byte[] hash = SHA1.Create().ComputeHash(Concat(pvk, 24, saltLen, Encoding.ASCII.GetBytes(password ?? "")));
                byte[] plain = Rc4(blob, hash, 16);
                if (!IsRsaBlob(plain))
                {
                    Array.Clear(hash, 5, hash.Length - 5);
                    plain = Rc4(blob, hash, 16);
                }
                blob = plain;
            }
            if (!IsRsaBlob(blob))
                throw new CryptographicException("Wrong password or unsupported key in " + pvkFile);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            rsa.ImportCspBlob(blob);
            // The certificate and key go together through PKCS#12, which Mono can import (it
            // can't set X509Certificate2.PrivateKey).
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(DotNetUtilities.GetRsaKeyPair(rsa).Private),
                new X509CertificateEntry[] { new X509CertificateEntry(DotNetUtilities.FromX509Certificate(cert)) });
            MemoryStream pfx = new MemoryStream();
            store.Save(pfx, new char[0], new SecureRandom());
            cert = new X509Certificate2(pfx.ToArray(), "", X509KeyStorageFlags.Exportable);
        }

        private static byte[] Concat(byte[] a, int offset, int count, byte[] b)
        {
            byte[] r = new byte[count + b.Length];
            Array.Copy(a, offset, r, 0, count);
            Array.Copy(b, 0, r, count, b.Length);
            return r;
        }

        private static byte[] Rc4(byte[] blob, byte[] key, int keyLen)
        {
            byte[] r = (byte[])blob.Clone();
            RC4Engine rc4 = new RC4Engine();
            byte[] k = new byte[keyLen];
            Array.Copy(key, k, keyLen);
            rc4.Init(false, new KeyParameter(k));
            rc4.ProcessBytes(blob, 8, blob.Length - 8, r, 8);
            return r;
        }

        /// <summary>A PRIVATEKEYBLOB (type 7) with the "RSA2" magic.</summary>
        private static bool IsRsaBlob(byte[] blob)
        {
            return blob.Length > 12 && blob[0] == 7 && blob[8] == (byte)'R' && blob[9] == (byte)'S' && blob[10] == (byte)'A' && blob[11] == (byte)'2';
        }

        public void ToCerFile(string file)
        {
            File.WriteAllBytes(file, cert.RawData);
        }

        /// <summary>The certificate as PEM text (ASCII bytes).</summary>
        public byte[] ToPemBlob()
        {
            return Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n")
                + "\n-----END CERTIFICATE-----\n");
        }

        /// <param name="withPrivateKeys">Include the private key, if the certificate has one.</param>
        /// <param name="withParents">Include the issuers of the chain.</param>
        public byte[] ToPfxBlob(string password, bool withPrivateKeys, bool withParents)
        {
            X509Certificate2Collection all = new X509Certificate2Collection();
            all.Add(withPrivateKeys && cert.HasPrivateKey ? cert : new X509Certificate2(cert.RawData));
            if (withParents)
                foreach (NativeCertificate c in GetCertificateChain().ToArray())
                    if (c.cert.Thumbprint != cert.Thumbprint)
                        all.Add(new X509Certificate2(c.cert.RawData));
            return all.Export(X509ContentType.Pfx, password);
        }

        public void ToPfxFile(string file, string password, bool withPrivateKeys, bool withParents)
        {
            File.WriteAllBytes(file, ToPfxBlob(password, withPrivateKeys, withParents));
        }

        public string ToBase64String()
        {
            return Convert.ToBase64String(cert.RawData);
        }

        public X509Certificate ToX509()
        {
            return cert;
        }

        internal X509Certificate2 Certificate { get { return cert; } }

        #endregion

        #region Fields

        /// <summary>The subject's common name, or its simple name if it has none.</summary>
        public string GetCommonName()
        {
            string cn = new SSLFTPDistinguishedName(GetSubject()).CommonName;
            return cn ?? cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        public string GetIssuerName()
        {
            return cert.Issuer;
        }

        public NativeDistinguishedName GetSubject()
        {
            return new NativeDistinguishedName(cert.SubjectName.RawData);
        }

        /// <summary>The serial number, least significant byte first.</summary>
        public byte[] GetSerialNumber()
        {
            return cert.GetSerialNumber();
        }

        public string GetSerialNumberString()
        {
            return cert.SerialNumber;
        }

        public DateTime GetEffectiveDate()
        {
            return cert.NotBefore;
        }

        public DateTime GetExpirationDate()
        {
            return cert.NotAfter;
        }

        public RSA GetPublicKey()
        {
            return cert.PublicKey.Key as RSA;
        }

        public RSA GetPrivateKey()
        {
            return cert.HasPrivateKey ? cert.PrivateKey as RSA : null;
        }

        /// <summary>The OID of the public key's algorithm.</summary>
        public string GetKeyAlgorithm()
        {
            return cert.GetKeyAlgorithm();
        }

        public byte[] GetKeyAlgorithmParameters()
        {
            return cert.GetKeyAlgorithmParameters();
        }

        public string GetKeyAlgorithmParametersString()
        {
            return cert.GetKeyAlgorithmParametersString();
        }

        public NativeExtension[] GetExtensions()
        {
            List<NativeExtension> list = new List<NativeExtension>();
            foreach (X509Extension e in cert.Extensions)
                list.Add(new NativeExtension(e.Oid.Value, e.Critical, e.RawData));
            return list.ToArray();
        }

        /// <summary>The chain from this certificate up to its root, as far as it can be built.</summary>
        public CertificateChain GetCertificateChain()
        {
            return new CertificateChain(cert, null);
        }

        #endregion

        public void Dispose()
        {
            cert.Reset();
        }
    }

    /// <summary>A certificate's chain up to its root, built with X509Chain, and its status.</summary>
    public class CertificateChain
    {
        private NativeCertificate[] certificates;
        private CertificateStatus status;

        internal CertificateChain(X509Certificate2 leaf) : this(leaf, null)
        {
        }

        /// <param name="trusted">A certificate trusted for this chain, or null: a chain containing it counts as trusted.</param>
        internal CertificateChain(X509Certificate2 leaf, NativeCertificate trusted)
        {
            certificates = new NativeCertificate[0];
            status = CertificateStatus.InvalidChain;
            if (leaf == null)
                return;
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (trusted != null)
                chain.ChainPolicy.ExtraStore.Add(trusted.Certificate);
            chain.Build(leaf);
            List<NativeCertificate> list = new List<NativeCertificate>();
            bool trustedFound = trusted != null && trusted.Certificate.Thumbprint == leaf.Thumbprint;
            foreach (X509ChainElement e in chain.ChainElements)
            {
                list.Add(new NativeCertificate(e.Certificate));
                trustedFound |= trusted != null && e.Certificate.Thumbprint == trusted.Certificate.Thumbprint;
            }
            if (list.Count == 0)
                list.Add(new NativeCertificate(leaf));
            certificates = list.ToArray();
            X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
            foreach (X509ChainStatus s in chain.ChainStatus)
                flags |= s.Status;
            if (trustedFound)
                flags &= ~(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain);
            DateTime now = DateTime.Now;
            if (now < leaf.NotBefore || now > leaf.NotAfter)
                flags |= X509ChainStatusFlags.NotTimeValid;
            if (flags == X509ChainStatusFlags.NoError)
                status = CertificateStatus.ValidCertificate;
            else if ((flags & X509ChainStatusFlags.NotTimeValid) != 0)
                status = CertificateStatus.Expired;
            else if ((flags & X509ChainStatusFlags.Revoked) != 0)
                status = CertificateStatus.Revoked;
            else if ((flags & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
                status = CertificateStatus.UntrustedRoot;
        }

        internal CertificateStatus Status { get { return status; } }

        /// <summary>The certificates, the end certificate first.</summary>
        public NativeCertificate[] ToArray()
        {
            return (NativeCertificate[])certificates.Clone();
        }

        public NativeCertificate[] GetCertificates()
        {
            return ToArray();
        }
    }

    /// <summary>A system certificate store, opened read-write (X509Store).</summary>
    public class CertificateStore : IDisposable
    {
        private X509Store store;

        /// <summary>The named store of the current user.</summary>
        public CertificateStore(string name) : this(StoreLocation.CurrentUser, name)
        {
        }

        /// <param name="name">ROOT, CA, MY or SPC (other names are used as they are).</param>
        public CertificateStore(StoreLocation location, string name)
        {
            bool user = location == StoreLocation.CurrentUser || location == StoreLocation.CurrentUserGroupPolicy;
            string storeName;
            switch (name.ToUpperInvariant())
            {
                case "ROOT": storeName = "Root"; break;
                case "CA": storeName = "CA"; break;
                case "MY": storeName = "My"; break;
                case "SPC": storeName = "TrustedPublisher"; break;
                default: storeName = name; break;
            }
            store = new X509Store(storeName, user ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (CryptographicException)
            {
                store.Open(OpenFlags.ReadOnly);
            }
        }

        public NativeCertificate[] Certificates { get { return GetCertificates(); } }

        public NativeCertificate[] GetCertificates()
        {
            List<NativeCertificate> list = new List<NativeCertificate>();
            foreach (X509Certificate2 c in store.Certificates)
                list.Add(new NativeCertificate(c));
            return list.ToArray();
        }

        public void AddCertificate(NativeCertificate certificate)
        {
            store.Add(certificate.Certificate);
        }

        public void RemoveCertificate(NativeCertificate certificate)
        {
            store.Remove(certificate.Certificate);
        }

        public void Dispose()
        {
            store.Close();
        }
    }
}

namespace EnterpriseDT.Net.Ftp.Ssl
{
    using System.Collections.Generic;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;

    /// <summary>The attributes of a distinguished name in their order: attribute OID and value.</summary>
    public class NativeDistinguishedName
    {
        private List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        /// <param name="encoded">The DER encoding of the name.</param>
        internal NativeDistinguishedName(byte[] encoded)
        {
            X509Name name = X509Name.GetInstance(Asn1Object.FromByteArray(encoded));
            var oids = name.GetOidList();
            var values = name.GetValueList();
            for (int i = 0; i < oids.Count; i++)
                items.Add(new KeyValuePair<string, string>(((DerObjectIdentifier)oids[i]).Id, (string)values[i]));
        }

        public int GetCount()
        {
            return items.Count;
        }

        public KeyValuePair<string, string> GetItem(int index)
        {
            return items[index];
        }
    }

    /// <summary>A certificate extension: OID, critical flag and DER value.</summary>
    public class NativeExtension
    {
        private string oid;
        private bool critical;
        private byte[] value;

        internal NativeExtension(string oid, bool critical, byte[] value)
        {
            this.oid = oid;
            this.critical = critical;
            this.value = value;
        }

        public string OID { get { return oid; } }

        public bool IsCritical { get { return critical; } }

        public byte[] Value { get { return value; } }
    }
}
