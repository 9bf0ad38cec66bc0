/*
 * Builds self-signed X509 certificates by calling CryptoAPI functions through platform invoke. One
 * Create overload generates a fresh RSA key in a new, uniquely named key container, and the other
 * uses the key that an RSACryptoServiceProvider already holds. Both encode the issuer string to a
 * DER name and convert the settings' dates and extensions into unmanaged structures. They request
 * a SHA-256 signature and, if no certificate comes back, retry with IntPtr.Zero as the algorithm.
 * Unmanaged allocations are tracked so the finally blocks can free them after the certificate has
 * been wrapped in an X509Certificate2.
 */
namespace EnterpriseDT.Mentalis.Security.Tools {
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using CryptoApiInterop;
	using static CryptoApiInterop.CryptoApi;


	/// <summary>
	/// Creates self-signed X509 certificates through the CryptoAPI.
	/// </summary>
	public static class X509CertificateGenerator {
		/// <summary>
		/// Values handed to CryptoAPI: encoding type, name-string format, provider type, key spec
		/// and the flag bits for CryptGenKey and CryptAcquireContext; CRYPT_MACHINE_KEYSET and
		/// CRYPT_NEWKEYSET are OR-ed together when the user key store cannot be used.
		/// </summary>
		private const uint X509_ASN_ENCODING = 1;
		private const uint CERT_X500_NAME_STR = 3;
		private const int PROV_RSA_FULL = 1;
		private const int AT_KEYEXCHANGE = 1;
		private const int CRYPT_EXPORTABLE = 1;
		private const int CRYPT_NEWKEYSET = 8;
		private const int CRYPT_MACHINE_KEYSET = 32;

		/// <summary>
		/// Mirrors the native SYSTEMTIME layout: eight 16-bit fields in this order, filled by
		/// TimeToSysTime and passed by reference as the validity start and end.
		/// </summary>
		internal struct SystemTime {
			[MarshalAs(UnmanagedType.U2)]
			public short Year;
			[MarshalAs(UnmanagedType.U2)]
			public short Month;
			[MarshalAs(UnmanagedType.U2)]
			public short DayOfWeek;
			[MarshalAs(UnmanagedType.U2)]
			public short Day;
			[MarshalAs(UnmanagedType.U2)]
			public short Hour;
			[MarshalAs(UnmanagedType.U2)]
			public short Minute;
			[MarshalAs(UnmanagedType.U2)]
			public short Second;
			[MarshalAs(UnmanagedType.U2)]
			public short Milliseconds;
		} 

		/// <summary>
		/// Key provider description stored with the certificate so its private key can be found
		/// again; strings are marshalled as wide-character pointers, and the field order must match
		/// the native structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct CryptKeyProviderInfo {
			[MarshalAs(UnmanagedType.LPWStr)]
			public string KeyContainerName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string ProviderName;
			public int ProviderType;
			public int Flags;
			public int Reserved;
			public IntPtr Pin;
			public int KeySpec;
		}

		/// <summary>
		/// One extension entry: a pointer to an ANSI OID string, a 0/1 critical flag, and a length
		/// plus pointer for the encoded extension value.
		/// </summary>
		internal struct NativeExtension {
			public IntPtr ObjectId;
			public int Critical;
			public int ValueLength;
			public IntPtr Value;
		}

		/// <summary>
		/// A count plus a pointer to a contiguous block of NativeExtension entries;
		/// X509ExtensionsToManaged builds one and its address is handed to the native call.
		/// </summary>
		internal struct NativeExtensionArray {
			public int Count;
			public IntPtr Entries;
		}

		internal struct DataBlob {
			public int Size;
			public IntPtr Data;
		}

		public struct CRYPTOAPI_BLOB {
			public uint cbData;
			public IntPtr pbData;
		}

		/// <summary>
		/// A class rather than a struct, so passing it without ref marshals a pointer to it; the
		/// retry passes IntPtr.Zero in the same position instead.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class CRYPT_ALGORITHM_IDENTIFIER {
			[MarshalAs(UnmanagedType.LPStr)]
			public string					pszObjId;
			public CRYPTOAPI_BLOB			Parameters;

			public CRYPT_ALGORITHM_IDENTIFIER() {
				this.pszObjId				= "1.2.840.113549.1.1.11"; // szOID_RSA_SHA256RSA
				this.Parameters.cbData = 0;
				this.Parameters.pbData = IntPtr.Zero;
			}
		}



		/// <summary>
		/// Returns the X509Certificate2 built by the three-argument overload, typed as its base
		/// class, with default settings.
		/// </summary>
		public static X509Certificate Create(RSACryptoServiceProvider key, string issuerName) {
			return Create(key, issuerName, null);
		} 

		public static X509Certificate2 Create(int keysize, string issuerName, CertificateSettings settings) {
			// A null settings object means a default CertificateSettings, whose dates, flags and
			// extensions are used below.
			if(settings == null)
				settings = new CertificateSettings();

			IntPtr certPtr = IntPtr.Zero;
			List<IntPtr> handlesToDispose = new List<IntPtr>();
			DataBlob blob = new DataBlob();
			// A new GUID gives each call its own container name, so CRYPT_NEWKEYSET does not fail
			// on an existing container.
			string keyContainer = Guid.NewGuid().ToString();
			int hKey = 0, hProv = 0;

			try {
				// create new key provider in container keyContainer

				int flags = 0;
				// Tries the user key store first; on failure it retries in the machine store and
				// records CRYPT_MACHINE_KEYSET in flags, which later goes into the key provider
				// info so the certificate points at that store.
				if (0 == CryptoApi.CryptAcquireContext(ref hProv, keyContainer, null, PROV_RSA_FULL, CRYPT_NEWKEYSET)) {
					flags = CRYPT_MACHINE_KEYSET;
					if (0 == CryptoApi.CryptAcquireContext(ref hProv, keyContainer, null, PROV_RSA_FULL, CRYPT_MACHINE_KEYSET | CRYPT_NEWKEYSET))
						throw new CryptographicException("Couldn't acquire crypto service provider context: " + CryptoApi.GetLastErrorText(true));
				}

				// generate key
				int err = CryptoApi.CryptGenKey(hProv, new IntPtr(AT_KEYEXCHANGE), keysize << 16 | CRYPT_EXPORTABLE, ref hKey);
				// The key length sits in the upper 16 bits of the flags: for keysize 2048 the
				// value passed is 2048 << 16 | 1 = 0x08000001, an exportable exchange key. A zero
				// result means failure.
				if (0 == err)
					throw new CryptographicException("Couldn't generate key: " + CryptoApi.GetLastErrorText(true));

				// encode issuer name
				byte[] nameData = null;
				uint size = 0;
				// Two-call pattern: the first call, with a null buffer, only reports the encoded
				// length in size, and the second fills nameData; a false first result means the
				// string could not be parsed as an X.500 name.
				if (CertStrToName(X509_ASN_ENCODING, issuerName, CERT_X500_NAME_STR, IntPtr.Zero, null, ref size, IntPtr.Zero)) {
					nameData = new byte[size];
					CertStrToName(X509_ASN_ENCODING, issuerName, CERT_X500_NAME_STR, IntPtr.Zero, nameData, ref size, IntPtr.Zero);									
				} else {
					throw new CryptographicException("Cannot encode the issuer name! Please check whether the string is in a valid format.");
				}

				// The encoded name is copied into unmanaged memory because the native call takes
				// it as a blob pointer; the finally block frees it.
				blob.Data = Marshal.AllocHGlobal(nameData.Length);
				Marshal.Copy(nameData, 0, blob.Data, nameData.Length);
				blob.Size = nameData.Length;

				SystemTime time1 = TimeToSysTime(settings.StartDate);
				SystemTime time2 = TimeToSysTime(settings.EndDate);

				CryptKeyProviderInfo kpinfoex = new CryptKeyProviderInfo();
				kpinfoex.KeyContainerName = keyContainer;
				kpinfoex.ProviderType = PROV_RSA_FULL;
				kpinfoex.Flags = flags;
				kpinfoex.Reserved = 0; 
				kpinfoex.Pin = IntPtr.Zero; 
				kpinfoex.KeySpec = AT_KEYEXCHANGE; 

				// Element 0 is the extension array pointer, or IntPtr.Zero when there are none,
				// and is passed to the native call; every non-zero element is freed in finally.
				handlesToDispose = X509ExtensionsToManaged(settings.Extensions);

				CRYPT_ALGORITHM_IDENTIFIER algID = new CRYPT_ALGORITHM_IDENTIFIER();
				algID.pszObjId = "1.2.840.113549.1.1.11"; // szOID_RSA_SHA256RSA
				algID.Parameters.cbData = 0;
				algID.Parameters.pbData = IntPtr.Zero;

				certPtr = CertCreateSelfSignCertificate(new IntPtr(hProv), ref blob, (uint)settings.GetFlags(), ref kpinfoex, algID, ref time1, ref time2, handlesToDispose[0]);

				// Both attempts reuse the same name blob, times and extension memory, which
				// therefore must stay allocated until the finally block.
				if (certPtr == IntPtr.Zero) {
					// Try with SHA1 if the other value didn't work...
					certPtr = CertCreateSelfSignCertificate(new IntPtr(hProv), ref blob, (uint)settings.GetFlags(), ref kpinfoex, IntPtr.Zero, ref time1, ref time2, handlesToDispose[0]);

					if(certPtr == IntPtr.Zero)
						throw new CryptographicException("Couldn't create self-signed certificate");
				}

				// The native certificate pointer goes through TakeCertificate and the result is
				// wrapped with an empty password and Exportable storage.
				return new X509Certificate2(CryptoApi.TakeCertificate(certPtr), "", X509KeyStorageFlags.Exportable);
			} finally {
				if(blob.Data != IntPtr.Zero)
					Marshal.FreeHGlobal(blob.Data);

				if(handlesToDispose != null && handlesToDispose.Count > 0)
					foreach(IntPtr ptr in handlesToDispose) {
						if(ptr != IntPtr.Zero)
							Marshal.FreeHGlobal(ptr);
					}

				// Destroying the key handle and releasing the context close handles only; the key
				// container is not deleted, so the private key stays reachable under the name
				// stored in the certificate.
				if (hKey != 0)
					CryptoApi.CryptDestroyKey(hKey);

				if (hProv != 0)
					CryptoApi.CryptReleaseContext(hProv, 0);
			}
		}

		public static X509Certificate2 Create(RSACryptoServiceProvider key, string issuerName, CertificateSettings settings) {
			if(settings == null)
				settings = new CertificateSettings();

			// The container name, provider, provider type and key number of the given key describe
			// where the certificate's private key lives.
			CspKeyContainerInfo info = key.CspKeyContainerInfo;
			IntPtr certPtr = IntPtr.Zero;
			DataBlob blob = new DataBlob();
			List<IntPtr> handlesToDispose  = new List<IntPtr>();

			// encode issuer name
			byte[] nameData = null;
			uint size = 0;

			// The name is encoded before the try block, so a bad issuer string throws before any
			// unmanaged memory is allocated.
			if (CertStrToName(X509_ASN_ENCODING, issuerName, CERT_X500_NAME_STR, IntPtr.Zero, null, ref size, IntPtr.Zero)) {
				nameData = new byte[size];
				CertStrToName(X509_ASN_ENCODING, issuerName, CERT_X500_NAME_STR, IntPtr.Zero, nameData, ref size, IntPtr.Zero);									
			} else {
				throw new CryptographicException("Cannot encode the issuer name! Please check whether the string is in a valid format.");
			}

			try {
				blob.Data = Marshal.AllocHGlobal(nameData.Length);
				Marshal.Copy(nameData, 0, blob.Data, nameData.Length);
				blob.Size = nameData.Length;

				SystemTime time1 = TimeToSysTime(settings.StartDate);
				SystemTime time2 = TimeToSysTime(settings.EndDate);

				CryptKeyProviderInfo kpinfoex = new CryptKeyProviderInfo();
				kpinfoex.KeyContainerName = info.KeyContainerName;
				kpinfoex.ProviderName = info.ProviderName;
				kpinfoex.ProviderType = info.ProviderType; 
				kpinfoex.Flags = 0;
				kpinfoex.Reserved = 0;
				kpinfoex.Pin = IntPtr.Zero;
				// KeyNumber supplies the key spec, exchange or signature, as recorded for the
				// caller's key.
				kpinfoex.KeySpec = (int)info.KeyNumber;

				handlesToDispose = X509ExtensionsToManaged(settings.Extensions);

				CRYPT_ALGORITHM_IDENTIFIER algID = new CRYPT_ALGORITHM_IDENTIFIER();
				algID.pszObjId = "1.2.840.113549.1.1.11"; // szOID_RSA_SHA256RSA
				algID.Parameters.cbData = 0;
				algID.Parameters.pbData = IntPtr.Zero;

				// The key itself goes where hProv would, so it is used whether or not its
				// container holds it yet (a fresh or an ephemeral key).
				certPtr = CertCreateSelfSignCertificate(key, ref blob, (uint)settings.GetFlags(), ref kpinfoex, algID, ref time1, ref time2, handlesToDispose[0]);

				if (certPtr == IntPtr.Zero) {
					// Try with SHA1 if the other value didn't work...
					certPtr = CertCreateSelfSignCertificate(key, ref blob, (uint)settings.GetFlags(), ref kpinfoex, IntPtr.Zero, ref time1, ref time2, handlesToDispose[0]);

					if(certPtr == IntPtr.Zero)
						throw new CryptographicException("Couldn't create self-signed certificate");
				}

				return new X509Certificate2(CryptoApi.TakeCertificate(certPtr), "", X509KeyStorageFlags.Exportable);
			} finally {
				// Only the name blob and the extension memory are freed here; the key belongs to
				// the caller's RSACryptoServiceProvider.
				if (blob.Data != IntPtr.Zero)
					Marshal.FreeHGlobal(blob.Data);

				if (handlesToDispose != null && handlesToDispose.Count > 0)
					foreach (IntPtr ptr in handlesToDispose) {
						if (ptr != IntPtr.Zero)
							Marshal.FreeHGlobal(ptr);
					}
			}
		} 



		/// <summary>
		/// Returns a list whose first element is the array header and whose remaining elements are
		/// the buffers allocated for it. For two extensions the list holds six pointers: header,
		/// entries block, then the OID and value for each extension.
		/// </summary>
		private static List<IntPtr> X509ExtensionsToManaged(X509ExtensionCollection extensions) {
			List<IntPtr> handles = new List<IntPtr>();

			// With no extensions the list still holds one element, IntPtr.Zero, so callers can
			// always read index 0.
			if(extensions == null || extensions.Count == 0) {
				handles.Add(IntPtr.Zero);
				return handles; 
			}

			// calculate the size of NativeExtension 
			int extensionSize = Marshal.SizeOf(typeof(NativeExtension));
			NativeExtensionArray cExtensions = new NativeExtensionArray();

			// allocate the NativeExtensionArray object
			IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeExtensionArray)));

			// add the NativeExtensionArray object to the list of handles
			// which must be disposed later
			handles.Add(retval);

			cExtensions.Count = extensions.Count;
			cExtensions.Entries = Marshal.AllocHGlobal(extensionSize * extensions.Count);

			// add the array to the handles
			handles.Add(cExtensions.Entries);

			// The header can be written before the entries are filled because it stores only the
			// block's address, which does not change afterwards.
			Marshal.StructureToPtr(cExtensions, retval, false);

			NativeExtension cExtension = new NativeExtension();

			unsafe
			{
				byte* pExtension = (byte*)(cExtensions.Entries.ToPointer());

				X509Extension ext;
				byte[] data;

				//convert managed X509 extensions to unmanaged extension entries
				System.Security.Cryptography.X509Certificates.X509ExtensionEnumerator extenum = extensions.GetEnumerator();
				while(extenum.MoveNext()) {
					ext = extenum.Current;

					cExtension.ObjectId = Marshal.StringToHGlobalAnsi(ext.Oid.Value);
					handles.Add(cExtension.ObjectId);

					cExtension.Critical = (ext.Critical ? 1 : 0);
					data = ext.RawData;

					cExtension.ValueLength = data.Length;
					cExtension.Value = Marshal.AllocHGlobal(data.Length);
					Marshal.Copy(data, 0, cExtension.Value, data.Length);
					handles.Add(cExtension.Value);

					// Each entry is marshalled into the block at the current offset, and the
					// pointer then moves by the marshalled size, so entry n starts at Entries + n
					// * extensionSize.
					Marshal.StructureToPtr(cExtension, new IntPtr(pExtension), false);
					pExtension += extensionSize;
				}
			}
			
			return handles;
		}

		
		/// <summary>
		/// Copies each DateTime component as it is, with no conversion between local time and UTC;
		/// DayOfWeek becomes 0 for Sunday through 6 for Saturday.
		/// </summary>
		private static SystemTime TimeToSysTime(DateTime time) {
			SystemTime systime = new SystemTime();
			systime.Year = (short)time.Year;
			systime.Month = (short)time.Month;
			systime.DayOfWeek = (short)time.DayOfWeek;
			systime.Day = (short)time.Day;
			systime.Hour = (short)time.Hour;
			systime.Minute = (short)time.Minute;
			systime.Second = (short)time.Second;
			systime.Milliseconds = (short)time.Millisecond;

			return systime;
		}
	}
} 
