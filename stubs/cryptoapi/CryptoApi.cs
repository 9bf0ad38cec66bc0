/*
 * Stand-in of the Windows CryptoAPI functions (advapi32, crypt32) X509CertificateGenerator calls,
 * for Mono on Linux, where there is no such library: key containers and RSA key pairs are made
 * with .NET's RSACryptoServiceProvider (Mono keeps named containers under ~/.mono/keypairs); X.500
 * names are DER-encoded and self-signed certificates made and signed with BouncyCastle. Handles
 * are small numbers into the tables below. Return values follow CryptoAPI: non-zero (or true)
 * means success, and the last error is kept for GetLastErrorText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using EnterpriseDT.Mentalis.Security.Tools;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CryptoApiInterop
{
    internal static class CryptoApi
    {
        private const int CRYPT_EXPORTABLE = 1;
        private const int CRYPT_NEWKEYSET = 8;
        private const int CRYPT_MACHINE_KEYSET = 32;
        private const uint CERT_CREATE_SELFSIGN_NO_KEY_INFO = 2;
        private const string szOID_RSA_SHA1RSA = "1.2.840.113549.1.1.5";

        private static object tableLock = new object();
        private static Dictionary<int, CspParameters> contexts = new Dictionary<int, CspParameters>();
        private static Dictionary<int, RSACryptoServiceProvider> keys = new Dictionary<int, RSACryptoServiceProvider>();
        private static Dictionary<int, byte[]> certificates = new Dictionary<int, byte[]>();
        private static int lastHandle;
        [ThreadStatic]
        private static string lastError;

        /// <summary>Opens the key container <paramref name="container"/>, or creates it with CRYPT_NEWKEYSET (failing if it exists).</summary>
        internal static int CryptAcquireContext(ref int hProv, string container, string provider, int provType, int flags)
        {
            CspParameters csp = new CspParameters(provType, provider, container);
            if ((flags & CRYPT_MACHINE_KEYSET) != 0)
                csp.Flags |= CspProviderFlags.UseMachineKeyStore;
            bool exists = container != null && ContainerExists(csp);
            if ((flags & CRYPT_NEWKEYSET) != 0 ? exists : !exists)
            {
                lastError = exists ? "The key container already exists." : "The key container doesn't exist.";
                return 0;
            }
            lock (tableLock)
            {
                hProv = ++lastHandle;
                contexts[hProv] = csp;
            }
            return 1;
        }

        private static bool ContainerExists(CspParameters csp)
        {
            CspParameters probe = new CspParameters(csp.ProviderType, csp.ProviderName, csp.KeyContainerName);
            probe.Flags = csp.Flags | CspProviderFlags.UseExistingKey;
            try
            {
                new RSACryptoServiceProvider(probe).Dispose();
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes an RSA key pair in the context's container; the upper 16 bits of
        /// <paramref name="flags"/> are the key length, <paramref name="algId"/> is AT_KEYEXCHANGE (1) or AT_SIGNATURE (2).
        /// </summary>
        internal static int CryptGenKey(int hProv, IntPtr algId, int flags, ref int hKey)
        {
            CspParameters csp;
            lock (tableLock)
            {
                if (!contexts.TryGetValue(hProv, out csp))
                {
                    lastError = "Invalid provider handle.";
                    return 0;
                }
            }
            CspParameters keyCsp = new CspParameters(csp.ProviderType, csp.ProviderName, csp.KeyContainerName);
            keyCsp.Flags = csp.Flags;
            keyCsp.KeyNumber = algId.ToInt32() == 2 ? (int)KeyNumber.Signature : (int)KeyNumber.Exchange;
            if ((flags & CRYPT_EXPORTABLE) == 0)
                keyCsp.Flags |= CspProviderFlags.UseNonExportableKey;
            int bits = (flags >> 16) & 0xffff;
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(bits == 0 ? 1024 : bits, keyCsp);
                rsa.PersistKeyInCsp = true;
                lock (tableLock)
                {
                    hKey = ++lastHandle;
                    keys[hKey] = rsa;
                }
                return 1;
            }
            catch (CryptographicException e)
            {
                lastError = e.Message;
                return 0;
            }
        }

        /// <summary>Releases a key handle; the key stays in its container.</summary>
        internal static int CryptDestroyKey(int hKey)
        {
            RSACryptoServiceProvider rsa;
            lock (tableLock)
            {
                if (!keys.TryGetValue(hKey, out rsa))
                    return 0;
                keys.Remove(hKey);
            }
            rsa.Dispose();
            return 1;
        }

        internal static int CryptReleaseContext(int hProv, int flags)
        {
            lock (tableLock)
            {
                return contexts.Remove(hProv) ? 1 : 0;
            }
        }

        /// <summary>The attribute keys of CERT_X500_NAME_STR and their OIDs.</summary>
        private static Dictionary<string, string> nameKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CN", "2.5.4.3" }, { "SN", "2.5.4.4" }, { "SERIALNUMBER", "2.5.4.5" }, { "C", "2.5.4.6" },
            { "L", "2.5.4.7" }, { "S", "2.5.4.8" }, { "ST", "2.5.4.8" }, { "STREET", "2.5.4.9" },
            { "O", "2.5.4.10" }, { "OU", "2.5.4.11" }, { "T", "2.5.4.12" }, { "Title", "2.5.4.12" },
            { "G", "2.5.4.42" }, { "GivenName", "2.5.4.42" }, { "I", "2.5.4.43" }, { "Initials", "2.5.4.43" },
            { "E", "1.2.840.113549.1.9.1" }, { "Email", "1.2.840.113549.1.9.1" }, { "DC", "0.9.2342.19200300.100.1.25" }
        };

        /// <summary>
        /// Encodes an X.500 name string (CERT_X500_NAME_STR: KEY=value or KEY="value" with "" for a
        /// quote, RDNs separated by ',' or ';', '+' joining attributes of one RDN; keys as in
        /// <see cref="nameKeys"/>, or OID.n.n / n.n) as a DER Name. With a null
        /// <paramref name="encoded"/> only <paramref name="size"/> is set.
        /// </summary>
        internal static bool CertStrToName(uint encodingType, string x500, uint strType, IntPtr reserved, byte[] encoded, ref uint size, IntPtr error)
        {
            byte[] der;
            try
            {
                der = EncodeName(x500);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                lastError = e.Message;
                return false;
            }
            if (encoded != null && size < der.Length)
            {
                lastError = "More data is available.";
                size = (uint)der.Length;
                return false;
            }
            if (encoded != null)
                Array.Copy(der, encoded, der.Length);
            size = (uint)der.Length;
            return true;
        }

        private static byte[] EncodeName(string x500)
        {
            Asn1EncodableVector rdns = new Asn1EncodableVector(), rdn = new Asn1EncodableVector();
            int i = 0;
            while (i < x500.Length)
            {
                int eq = x500.IndexOf('=', i);
                if (eq < 0)
                    throw new FormatException("No '=' in \"" + x500.Substring(i) + "\"");
                string key = x500.Substring(i, eq - i).Trim(), oid;
                if (key.StartsWith("OID.", StringComparison.OrdinalIgnoreCase))
                    key = key.Substring(4);
                if (!nameKeys.TryGetValue(key, out oid))
                    oid = key;
                for (i = eq + 1; i < x500.Length && x500[i] == ' '; i++)
                    ;
                string value;
                if (i < x500.Length && x500[i] == '"')
                {
                    System.Text.StringBuilder quoted = new System.Text.StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= x500.Length)
                            throw new FormatException("Unterminated quote after " + key + "=");
                        if (x500[i] == '"' && (++i >= x500.Length || x500[i] != '"'))
                            break;
                        quoted.Append(x500[i]);
                    }
                    for (; i < x500.Length && x500[i] == ' '; i++)
                        ;
                    if (i < x500.Length && ",;+".IndexOf(x500[i]) < 0)
                        throw new FormatException("Text after the quoted value of " + key);
                    value = quoted.ToString();
                }
                else
                {
                    int end = x500.IndexOfAny(new char[] { ',', ';', '+' }, i);
                    end = end < 0 ? x500.Length : end;
                    value = x500.Substring(i, end - i).Trim();
                    i = end;
                }
                DerObjectIdentifier type = new DerObjectIdentifier(oid);
                Asn1Encodable text;
                // As CryptoAPI does: e-mail and DC as IA5String, else PrintableString where the
                // characters allow it, else Unicode (BMPString).
                if (oid == "1.2.840.113549.1.9.1" || oid == "0.9.2342.19200300.100.1.25")
                    text = new DerIA5String(value, true);
                else if (DerPrintableString.IsPrintableString(value))
                    text = new DerPrintableString(value);
                else
                    text = new DerBmpString(value);
                rdn.Add(new DerSequence(type, text));
                if (i >= x500.Length || x500[i] != '+')
                {
                    rdns.Add(new DerSet(rdn));
                    rdn = new Asn1EncodableVector();
                }
                i++;
            }
            return new DerSequence(rdns).GetDerEncoded();
        }

        /// <summary>
        /// Makes a self-signed X.509 v3 certificate: subject and issuer the encoded name, the
        /// public key and signature from the RSA key <paramref name="hProv"/> is (standing in for an
        /// NCrypt key handle), else from the one in the container <paramref name="keyProvInfo"/>
        /// names, validity between the two times (UTC), the given CERT_EXTENSIONS, signed with
        /// <paramref name="signAlgorithm"/>.
        /// Returns a handle for <see cref="TakeCertificate"/>, or zero on failure.
        /// </summary>
        internal static IntPtr CertCreateSelfSignCertificate(object hProv, ref X509CertificateGenerator.DataBlob name, uint flags,
            ref X509CertificateGenerator.CryptKeyProviderInfo keyProvInfo, X509CertificateGenerator.CRYPT_ALGORITHM_IDENTIFIER signAlgorithm,
            ref X509CertificateGenerator.SystemTime startTime, ref X509CertificateGenerator.SystemTime endTime, IntPtr extensions)
        {
            return CreateSelfSigned(hProv as RSACryptoServiceProvider, name, flags, keyProvInfo, signAlgorithm.pszObjId, startTime, endTime, extensions);
        }

        /// <summary>As above; a null <paramref name="signAlgorithm"/> means SHA1 with RSA, CryptoAPI's default.</summary>
        internal static IntPtr CertCreateSelfSignCertificate(object hProv, ref X509CertificateGenerator.DataBlob name, uint flags,
            ref X509CertificateGenerator.CryptKeyProviderInfo keyProvInfo, IntPtr signAlgorithm,
            ref X509CertificateGenerator.SystemTime startTime, ref X509CertificateGenerator.SystemTime endTime, IntPtr extensions)
        {
            string oid = signAlgorithm == IntPtr.Zero ? szOID_RSA_SHA1RSA : Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(signAlgorithm));
            return CreateSelfSigned(hProv as RSACryptoServiceProvider, name, flags, keyProvInfo, oid, startTime, endTime, extensions);
        }

        private static IntPtr CreateSelfSigned(RSACryptoServiceProvider key, X509CertificateGenerator.DataBlob name, uint flags, X509CertificateGenerator.CryptKeyProviderInfo keyProvInfo,
            string algorithm, X509CertificateGenerator.SystemTime startTime, X509CertificateGenerator.SystemTime endTime, IntPtr extensions)
        {
            try
            {
                CspParameters csp = new CspParameters(keyProvInfo.ProviderType, keyProvInfo.ProviderName, keyProvInfo.KeyContainerName);
                csp.KeyNumber = keyProvInfo.KeySpec;
                csp.Flags = CspProviderFlags.UseExistingKey;
                if ((keyProvInfo.Flags & CRYPT_MACHINE_KEYSET) != 0)
                    csp.Flags |= CspProviderFlags.UseMachineKeyStore;
                AsymmetricCipherKeyPair pair;
                if (key != null)
                    pair = DotNetUtilities.GetRsaKeyPair(key);
                else
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
                        pair = DotNetUtilities.GetRsaKeyPair(rsa);

                byte[] nameData = new byte[name.Size];
                Marshal.Copy(name.Data, nameData, 0, name.Size);
                X509Name dn = X509Name.GetInstance(Asn1Object.FromByteArray(nameData));
                byte[] serial = new byte[16];
                new SecureRandom().NextBytes(serial);
                X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
                generator.SetSerialNumber(new BigInteger(1, serial));
                generator.SetIssuerDN(dn);
                generator.SetSubjectDN(dn);
                generator.SetNotBefore(ToDateTime(startTime));
                generator.SetNotAfter(ToDateTime(endTime));
                generator.SetPublicKey(pair.Public);
                if (extensions != IntPtr.Zero)
                {
                    X509CertificateGenerator.NativeExtensionArray list = (X509CertificateGenerator.NativeExtensionArray)Marshal.PtrToStructure(extensions, typeof(X509CertificateGenerator.NativeExtensionArray));
                    int entrySize = Marshal.SizeOf(typeof(X509CertificateGenerator.NativeExtension));
                    for (int i = 0; i < list.Count; i++)
                    {
                        X509CertificateGenerator.NativeExtension ext = (X509CertificateGenerator.NativeExtension)Marshal.PtrToStructure(list.Entries + i * entrySize, typeof(X509CertificateGenerator.NativeExtension));
                        byte[] value = new byte[ext.ValueLength];
                        Marshal.Copy(ext.Value, value, 0, value.Length);
                        generator.AddExtension(Marshal.PtrToStringAnsi(ext.ObjectId), ext.Critical != 0, Asn1Object.FromByteArray(value));
                    }
                }
                X509Certificate cert = generator.Generate(new Asn1SignatureFactory(algorithm, pair.Private, new SecureRandom()));

                // The certificate with its key (unless CERT_CREATE_SELFSIGN_NO_KEY_INFO), as PKCS#12
                // without a password: the form Mono takes a certificate with a private key in.
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                if ((flags & CERT_CREATE_SELFSIGN_NO_KEY_INFO) != 0)
                    store.SetCertificateEntry("", new X509CertificateEntry(cert));
                else
                    store.SetKeyEntry("", new AsymmetricKeyEntry(pair.Private), new X509CertificateEntry[] { new X509CertificateEntry(cert) });
                MemoryStream pfx = new MemoryStream();
                store.Save(pfx, new char[0], new SecureRandom());
                lock (tableLock)
                {
                    certificates[++lastHandle] = pfx.ToArray();
                    return new IntPtr(lastHandle);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is SecurityUtilityException || e is ArgumentException || e is FormatException || e is IOException)
            {
                lastError = e.Message;
                return IntPtr.Zero;
            }
        }

        private static DateTime ToDateTime(X509CertificateGenerator.SystemTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds, DateTimeKind.Utc);
        }

        /// <summary>
        /// Not a CryptoAPI function: gives the certificate of a CertCreateSelfSignCertificate handle
        /// as PKCS#12 (empty password, with its private key) and frees the handle. It stands where
        /// Windows makes the X509Certificate2 from the certificate context, which Mono refuses.
        /// </summary>
        internal static byte[] TakeCertificate(IntPtr certContext)
        {
            lock (tableLock)
            {
                byte[] pfx;
                if (!certificates.TryGetValue(certContext.ToInt32(), out pfx))
                    throw new CryptographicException("Invalid certificate handle.");
                certificates.Remove(certContext.ToInt32());
                return pfx;
            }
        }

        /// <summary>The text of the last error of this thread (with its code in CryptoAPI; there is none here).</summary>
        internal static string GetLastErrorText(bool withCode)
        {
            return lastError ?? "No error.";
        }
    }
}
