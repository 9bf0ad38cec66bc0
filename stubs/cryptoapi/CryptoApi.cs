/*
 * Stand-in of the Windows CryptoAPI (advapi32) functions X509CertificateGenerator calls, for Mono
 * on Linux, where there is no such library: key containers and RSA key pairs are made with .NET's
 * RSACryptoServiceProvider (Mono keeps named containers under ~/.mono/keypairs). Handles are small
 * numbers into the tables below. Return values follow CryptoAPI: non-zero means success, and the
 * last error is kept for GetLastErrorText.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace zFMq2cYMjhHVKHINKTa3
{
    internal static class CryptoApi
    {
        private const int CRYPT_EXPORTABLE = 1;
        private const int CRYPT_NEWKEYSET = 8;
        private const int CRYPT_MACHINE_KEYSET = 32;

        private static object tableLock = new object();
        private static Dictionary<int, CspParameters> contexts = new Dictionary<int, CspParameters>();
        private static Dictionary<int, RSACryptoServiceProvider> keys = new Dictionary<int, RSACryptoServiceProvider>();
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

        /// <summary>The text of the last error of this thread (with its code in CryptoAPI; there is none here).</summary>
        internal static string GetLastErrorText(bool withCode)
        {
            return lastError ?? "No error.";
        }
    }
}
