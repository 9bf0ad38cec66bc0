using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Mentalis.Security.Certificates;
using EnterpriseDT.Net.Ftp.Design;
using EnterpriseDT.Mentalis.Security.Tools;

namespace EnterpriseDT.Net.Ftp.Ssl {
	/// <summary>
	/// Wraps certificates to allow certificate generation, importation and viewing.	
	/// </summary>
	/// <remarks>
	/// Makes use of the EnterpriseDT.Mentalis.Security.Certificates package
	/// available from:
	/// <a href="http://www.mentalis.org/soft/projects/certificates/">Mentalis Certificates on Mentalis.org</a>
	/// </remarks>
	public class SSLFTPCertificate : IDisposable {

	  private static Logger logger = Logger.GetLogger("SSLFTPCertificate");
		
			private NativeCertificate	certificate;
			private SSLFTPExtension[] extensions;
			private SSLFTPCertificate[] chain;
	  
			private string certFile;
			private string certFilePassword;
			private string keyFile;
			private string keyFilePassword;
		
			internal SSLFTPCertificate(NativeCertificate certificate) :
			  this(certificate, null, null, null, null)
			{
			}
		
			internal SSLFTPCertificate(NativeCertificate certificate, 
			  string certFile, string certFilePassword,
			  string keyFile, string keyFilePassword
			) {
			  this.certificate = certificate;
			  chain = null;
			  extensions = null;		  
				this.certFile = certFile;
				this.certFilePassword = certFilePassword;
				this.keyFile = keyFile;
				this.keyFilePassword = keyFilePassword;
			}		
		
			#region Static certificate loaders and writers
			
			/// <summary>
			/// Load the X.509 certificate and private key from the specified .cer and .pvk files.
			/// </summary>
			/// <param name="cerFileName">The filename containing the certificate in DER format.</param>
			/// <param name="pvkFileName">The filename containing the private key in PVK format.</param>
			/// <param name="pvkPassword">The password used to protect the PVK file. The password cannot be an empty string or null.</param>
			/// <remarks>PVK files have been deprecated, and should not be used.</remarks>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			[Obsolete("Use CreateFromCER and AssociatePrivateKey.")]
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public static SSLFTPCertificate CreateFromCER_PVK(string cerFileName, string pvkFileName, string pvkPassword) {
				NativeCertificate certificate = NativeCertificate.FromCerFile(cerFileName);
				certificate.SetPrivateKeyFile(pvkFileName, pvkPassword);
				return new SSLFTPCertificate(certificate, cerFileName, null, pvkFileName, pvkPassword);
			}
						
			/// <summary>
			/// Load the X.509 certificate and private key from the specified PEM and PVK files.
			/// </summary>
			/// <param name="pemFileName">The filename containing the certificate in PEM format.</param>
			/// <param name="pvkFileName">The filename containing the private key in PVK format.</param>
			/// <param name="pvkPassword">The password used to protect the PVK file. The password cannot be an empty string or null.</param>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			/// <remarks>PVK files have been deprecated, and should not be used.</remarks>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			[Obsolete("Use CreateFromPEM and AssociatePrivateKey.")]
			public static SSLFTPCertificate CreateFromPEM_PVK(string pemFileName, string pvkFileName, string pvkPassword) {
				NativeCertificate certificate = NativeCertificate.FromPemFile(pemFileName);
				certificate.SetPrivateKeyFile(pvkFileName, pvkPassword);
				return new SSLFTPCertificate(certificate,pemFileName,null, pvkFileName, pvkPassword);
			}
		
			/// <summary>
			/// Load the X.509 certificate and private key from the specified PFX and PVK files.
			/// </summary>
			/// <param name="pfxFileName">The filename containing the certificate in PFX format.</param>
			/// <param name="pfxPassword">The password used to protect the PFX file. Can be null.</param>
			/// <param name="pvkFileName">The filename containing the private key in PVK format.</param>
			/// <param name="pvkPassword">The password used to protect the PVK file. The password cannot be an empty string or null.</param>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			/// <remarks>PVK files have been deprecated, and should not be used.</remarks>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			[Obsolete("Use CreateFromPFX and AssociatePrivateKey.")]
			public static SSLFTPCertificate CreateFromPFX_PVK(string pfxFileName, string pfxPassword, string pvkFileName, string pvkPassword) {
				NativeCertificate certificate = NativeCertificate.FromPfxFile(pfxFileName, pfxPassword);			
				// The PVK key is attached only when a PVK password is given; with a null password
				// the PVK file name is still recorded in KeyFile although no key was loaded from
				// it.
				if (pvkPassword != null) 
					certificate.SetPrivateKeyFile(pvkFileName, pvkPassword);
				return new SSLFTPCertificate(certificate,pfxFileName,pfxPassword,pvkFileName,
					pvkPassword);
			}
					
			/// <summary>
			/// Loads the X.509 certificate residing in <paramref name="fileName"/>.
			/// A password is required if the file is in PFX format. 
			/// </summary>
			/// <param name="fileName">The filename containing the certificate in PFX, CER or PEM format.</param>
			/// <param name="password">The password used to protect the PFX file. Can be null.</param>			
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			/// <remarks>The file type is guessed automatically.</remarks>
			public static SSLFTPCertificate CreateFromFile(string fileName, string password) {
				// PEM is tried first, then CER, then PFX; each failure is only logged, so the
				// first format that parses wins and the order decides which reader handles an
				// ambiguous file.
				try { return CreateFromPEM(fileName); }
				catch (Exception e) {
				  logger.Debug("Attempt to load file {0} in PEM format was unsuccessful: {1}", new object[]{fileName, e.Message});
				}				
				try { return CreateFromCER(fileName); }
				catch (Exception e) {
				  logger.Debug("Attempt to load file {0} in CER format was unsuccessful: {1}", new object[]{fileName, e.Message});
				}				
				// The PFX attempt loads the key as exportable, unlike the two-argument
				// CreateFromPFX, so a certificate found here can later be written out with its
				// private key.
				try { return CreateFromPFX(fileName, password, true); }
				catch (Exception e) {
				  logger.Debug("Attempt to load file {0} in PFX format was unsuccessful: {1}", new object[]{fileName, e.Message});
					// Only the PFX failure is rethrown, and as a generic message; the PEM and CER
					// errors survive only in the debug log, so a caller sees one exception
					// whatever went wrong.
					throw new SSLFTPException("Unrecognized file-type: " + fileName);
				}
			}
			
			/// <summary>
			/// Loads the X.509 certificate residing in <paramref name="fileName"/>.
			/// </summary>
			/// <param name="fileName">The filename containing the certificate in PFX, CER or PEM format.</param>			
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			/// <remarks>The file type is guessed automatically.</remarks>
			public static SSLFTPCertificate CreateFromFile(string fileName) {
				return CreateFromFile(fileName,null);
			}
		
			/// <summary>Reads an X.509 certificate residing <paramref name="cerFileName"/>.</summary>
			/// <param name="cerFileName">The filename containing the certificate in CER format</param>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromCER(string cerFileName) {
				NativeCertificate certificate = NativeCertificate.FromCerFile(cerFileName);
				return new SSLFTPCertificate(certificate,cerFileName, null, null, null);
			}

			/// <summary>Reads an X.509 certificate residing <paramref name="pemFileName"/>.</summary>
			/// <param name="pemFileName">The filename containing the certificate in PEM format</param>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromPEM(string pemFileName) {
				NativeCertificate certificate = NativeCertificate.FromPemFile(pemFileName);
				return new SSLFTPCertificate(certificate,pemFileName, null, null, null);
			}

			/// <summary>
			/// Loads the X.509 certificate residing in <paramref name="pfxFileName"/>.
			/// </summary>
			/// <param name="pfxFileName">The filename containing the certificate in PFX format.</param>
			/// <param name="pfxPassword">The password used to protect the PFX file. Can be null.</param>			
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromPFX(string pfxFileName,
			  string pfxPassword) {
				return CreateFromPFX(pfxFileName, pfxPassword, false);
			}		

			/// <summary>
			/// Loads the X.509 certificate residing in <paramref name="pfxFileName"/>.
			/// </summary>
			/// <param name="pfxFileName">The filename containing the certificate in PFX format.</param>
			/// <param name="pfxPassword">The password used to protect the PFX file. Can be null.</param>	
			/// <param name="exportable">Whether the loaded certificate is marked as exportable.</param>		
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromPFX(string pfxFileName, string pfxPassword, bool exportable) {
				NativeCertificate certificate = NativeCertificate.FromPfxFile(pfxFileName, pfxPassword, exportable);
				return new SSLFTPCertificate(certificate,pfxFileName, pfxPassword, null, null);
			}
			
			/// <summary>
			/// Loads the X.509 certificate from the specified buffer. 
			/// </summary>
			/// <param name="pfxBuffer">The buffer containing the certific in PFX format.</param>
			/// <param name="pfxPassword">The password used to protect the PFX file. Can be null.</param>			
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromPFX(byte[] pfxBuffer,
			  string pfxPassword) {
				// The buffer overload always loads as exportable, and CertFile stays null because
				// there is no file behind it.
				NativeCertificate certificate = NativeCertificate.FromPfxBlob(pfxBuffer, pfxPassword, true);
				return new SSLFTPCertificate(certificate, null, pfxPassword, null, null);
			}		
			
			/// <summary>
			/// Loads the X.509 certificate from the specified buffer. 
			/// </summary>
			/// <param name="pkcs12Buffer">The buffer containing the certific in PKCS12 format.</param>
			/// <param name="pkcs12Password">The password used to protect the PKCS12 buffer. Can be null.</param>			
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate CreateFromPKCS12(byte[] pkcs12Buffer,
			  string pkcs12Password) {
			  // The certificate is parsed by the framework class and handed whole to
			  // NativeCertificate; the true flag is passed to that constructor here but not in
			  // Generate.
			  X509Certificate2 cert = new X509Certificate2(pkcs12Buffer,
			    pkcs12Password);
			  // CertFilePassword holds the PKCS#12 password even though no file is involved.
			  return new SSLFTPCertificate(new NativeCertificate(cert, true),
			    null, pkcs12Password, null, null);
			}

			/// <summary>
			/// Associates the private key stored in the specified PVK file with the certificate.
			/// </summary>
			/// <param name="pvkFileName">The filename containing the private key in PVK format.</param>
			/// <param name="password">The password used to protect the PVK file.</param>
			public void AssociatePrivateKey(string pvkFileName, string password) {
				AssociatePrivateKey(pvkFileName, password, false);
			}

			/// <summary>
			/// Associates the private key stored in the specified PVK file with the certificate.
			/// </summary>
			/// <param name="pvkFileName">The filename containing the private key in PVK format.</param>
			/// <param name="password">The password used to protect the PVK file.</param>
			/// <param name="exportable">Whether the private key is marked as exportable.</param>
			public void AssociatePrivateKey(string pvkFileName, string password, bool exportable) {
				// The key is associated before the file name and password are recorded, so if
				// association throws, KeyFile and KeyFilePassword keep their previous values.
				certificate.AssociateWithPrivateKey(pvkFileName, password, exportable);
				keyFile = pvkFileName;
				keyFilePassword = password;
			}

			/// <summary>
			/// Writes the certificate to the specified path with .cer extension. 
			/// <c>.cer</c> files can be imported by browsers and email clients in Windows.
			/// </summary>
			/// <param name="cerFilePath">The name of the file on the local drive where the certificate is written to.</param>
			public void WriteToCER(string cerFilePath) {
				  certificate.ToCerFile(cerFilePath);
			}

			/// <summary>
			/// Writes the certificate to the specified path with .pem extension. 
			/// <c>.pem</c> files can be imported by browsers and email clients in Windows.
			/// </summary>
			/// <param name="pemFilePath">The name of the file on the local drive where the certificate is written to.</param>
			public void WriteToPEM(string pemFilePath) {
			  // The PEM text is built in memory and written in one call; File.Create truncates an
			  // existing file of the same name.
			  byte[] buffer = certificate.ToPemBlob();
			  FileStream FS = File.Create(pemFilePath);
			  FS.Write(buffer, 0, buffer.Length);
			  // The stream is closed only on success; if Write throws, the handle stays open until
			  // finalization.
			  FS.Close();			  
			}
				
			/// <summary>
			/// Writes the certificate to the specified path with either .pfx or .p12
			/// extension as a PKCS#12 (Personal Information Exchange) file. <c>.pfx</c> 
			/// files can be imported by browsers and email clients in Windows. 
			/// 
			/// If the <c>withPrivateKeys</c> is true, the public AND private keys are 
			/// written to the file as long as the private key was imported along with 
			/// the public key of the certificate. This is useful if you need to write
			/// an object you imported with <c>SSLFTPCertificate.AssociatePrivateKey</c>.
			/// </summary>
			/// <param name="pfxFilePath">The filename to write the X.509 certificate to.</param>
			/// <param name="password">The password to protect the exported PFX file. An empty string can be specified if no password is wanted.</param>
			/// <param name="withPrivateKeys">If <c>true</c>, write the private keys if they are available, but be careful with this option. If <c>false</c>, only write the public key.</param>
			public void WriteToPFX(string pfxFilePath, string password, bool withPrivateKeys) {
				 // The fourth argument is always false here and in GetPFXBuffer, so callers cannot
				 // choose it.
				 certificate.ToPfxFile(pfxFilePath, password, withPrivateKeys, false);
			}

			/// <summary>
			/// Returns the X.509 certificate as a base 64 encoded string. 
			/// </summary>
			/// <returns>The base 64 encoded string value of the current object.</returns>
			public string GetBase64String() {				
				return certificate.ToBase64String();
			}

			/// <summary>
			/// Returns the X.509 certificate as an <c>X509Certificate</c> object.
			/// </summary>
			/// <returns>An X509Certificate object representing the current object.</returns>
			public X509Certificate GetX509() {
				return certificate.ToX509();
			}				
						
			/// <summary>
			/// Returns the X.509 certificate as an PFX buffer. 
			/// </summary>
			/// <param name="password">The password to encrypt the created file.</param>
			/// <param name="withPrivateKeys">If <c>true</c>, writes the private key to the file if it is available. In that case, be REALLY sure you're entering a safe password. If <c>false</c>, only the public key is written to the file.</param>
			/// <returns>The PFX contents of the certificate.</returns>
			public byte[] GetPFXBuffer(string password, bool withPrivateKeys) {
			  return certificate.ToPfxBlob(password, withPrivateKeys, false);
			}
						
			/// <summary>
			/// Returns the X.509 certificate as an PKCS#12 buffer. 
			/// </summary>
			/// <param name="password">The password to encrypt the created file.</param>
			/// <returns>The PKCS#12 contents of the certificate.</returns>
			public byte[] GetPKCS12Buffer(string password) {
			  // Unlike GetPFXBuffer, this exports through X509Certificate2 from the
			  // X509Certificate copy, so the private key is not passed along by this path.
			  return new X509Certificate2(certificate.ToX509()).Export(X509ContentType.Pfx, password);			  
			}
			
			#endregion static
			
			#region UI
			
			/// <summary>
			/// Shows a certificate manager form that allows the user to import certificates received by email,
			/// manage the existing certificates and more.
			/// </summary>
			public static void ShowCertificateManager() {
				// Form.ActiveForm is null when no form of this application has focus, in which
				// case the dialog has no owner.
				ShowCertificateManager(null, Form.ActiveForm, true);
			}
			
			/// <summary>
			/// Shows a certificate manager form that allows to user to import certificates received by email,
			/// manage the existing certificates and more.
			/// </summary>
			/// <param name="title">The title that will be displayed in the dialog window. Use the <c>null</c> value to specify the default title.</param>
			public static void ShowCertificateManager(string title) {
				ShowCertificateManager(title, Form.ActiveForm, true);
			}
			
			/// <summary>
			/// Shows a certificate manager form that allows to user to import certificates received by email,
			/// manage the existing certificates and more.
			/// </summary>
			/// <param name="parent">The parent window for the new dialog window.</param>		
			/// <param name="title">The title that will be displayed in the dialog window. Use the <c>null</c> value to specify the default title.</param>
			public static void ShowCertificateManager(string title, IWin32Window parent) {
				ShowCertificateManager(title, parent, true);
			}
			
			/// <summary>
			/// Shows a certificate manager form that allows to user to import certificates received by email,
			/// manage the existing certificates and more.
			/// </summary>
			/// <param name="modal"><c>true</c> to show a modal form, <c>false</c> to show a non-modal, floating form.</param>
			/// <param name="parent">The parent window for the new dialog window.</param>
			/// <param name="title">The title that will be displayed in the dialog window. Use the <c>null</c> value to specify the default title.</param>
			public static Form ShowCertificateManager(string title, IWin32Window parent, bool modal) {
				EnterpriseDT.Net.Ftp.Design.CertForm cf = new EnterpriseDT.Net.Ftp.Design.CertForm();
				if (title != null) cf.Text = title;
				// A modal dialog returns only after it is closed; a non-modal one is shown without
				// a parent and the returned form is still open, so the caller owns its lifetime.
				if (modal)
					cf.ShowDialog(parent);
				else 
					cf.Show();
				return cf;
			}
			
			/// <summary>
			/// Prompt the user to select a certificate from the local store
			/// </summary>	
			/// <param name="promptForPrivateKey"><c>true</c> to ask for a certificate that has a private key.</param>
			/// <returns>The selected certificate.</returns>	
			public static SSLFTPCertificate PromptForCertificate(bool promptForPrivateKey) {
				return CertificatePrompt.PromptForCertificate(Form.ActiveForm, promptForPrivateKey);
			}
			
			/// <summary>
			/// Prompt the user to select a certificate from the local store
			/// </summary>	
			/// <param name="promptForPrivateKey"><c>true</c> to ask for a certificate that has a private key.</param>
			/// <param name="parent">The parent window for the new dialog window.</param>
			/// <returns>The selected certificate.</returns>	
			public static SSLFTPCertificate PromptForCertificate(Form parent, bool promptForPrivateKey) {
				return CertificatePrompt.PromptForCertificate(parent, promptForPrivateKey);
			}
			
			/// <summary>
			/// Prompt the user to select a certificate from the local store
			/// </summary>	
			/// <param name="promptForPrivateKey"><c>true</c> to ask for a certificate that has a private key.</param>
			/// <param name="dialogTitle">The title that will be displayed in the dialog window. Use the <c>null</c> value to specify the default title.</param>
			/// <param name="parent">The parent window for the new dialog window.</param>
			/// <returns>The selected certificate.</returns>	
			public static SSLFTPCertificate PromptForCertificate(Form parent, string dialogTitle, bool promptForPrivateKey) {
				return CertificatePrompt.PromptForCertificate(parent, dialogTitle, promptForPrivateKey);
			}
			
			#endregion UI
			
			#region Key generation
			
			/// <summary>
			/// Generates an RSA keypair, a certificate and returns the corresponding <see cref="SSLFTPCertificate"/> object.
			/// </summary>
			/// <param name="commonName">The certificate's subject common name (CN).</param>
			/// <param name="organizationName">The certificate's organization name (O).</param>
			/// <param name="organizationUnitName">The certificate's organizational unit name (OU).</param>
			/// <param name="street">The certificate's street address (ST).</param>
			/// <param name="locality">The certificate's locality (L).</param>
			/// <param name="state">The certificate's state or region (S or SP).</param>
			/// <param name="country">The certificate's country name (C).</param>
			/// <param name="startTime">The certificate's issue date and time.</param>
			/// <param name="endTime">The certificate's expiration date and time.</param>
			/// <param name="keySize">The the bit-length of the keys (i.e. 512 bits).</param>
			/// <returns>A new <see cref="SSLFTPCertificate"/></returns>
			public static SSLFTPCertificate Generate(string commonName, string organizationName, 
				string organizationUnitName, string street, string locality, string state, string country,
				DateTime startTime, DateTime endTime, int keySize) {
				X509Certificate2 cert = CertificateGenerator.Create(commonName, organizationName, organizationUnitName,
					street, locality, state, country, startTime, endTime, keySize);
				// The generated X509Certificate2 is wrapped as it is (no copy) and not referenced further.
				return new SSLFTPCertificate(new NativeCertificate(cert));
			}
			
			#endregion Key generation
		
			#region Local store methods
		
			/// <summary>
			/// The enum values are mapped to the native location and the system store names ROOT,
			/// CA, MY or SPC; an unmapped value throws SSLFTPException.
			/// </summary>
			internal static CertificateStore GetStore(SSLFTPStoreLocation location, SSLFTPStoreName name) {
				return new CertificateStore(ToNativeStoreLocation(location), StoreNameToString(name));
			}		
						
			/// <summary>
			/// Imports a certificate into the specified certificate store.
			/// </summary>
			/// <param name="certificate">The certificate that should be imported.</param>
			/// <param name="location">The store location to import to.</param>
			/// <param name="name">The store name to import to.</param>
			public static void ImportIntoStore(SSLFTPCertificate certificate,
			  SSLFTPStoreLocation location, SSLFTPStoreName name) {
				// The store opened here is not disposed, unlike in GetCertificates.
				try {
					CertificateStore store = GetStore(location, name);
					store.AddCertificate(certificate.certificate);
				} catch (SSLFTPException) {
					// SSLFTPException from the name or location mapping is rethrown as is, so it
					// is not wrapped twice; every other exception becomes SSLFTPException carrying
					// only the message.
					throw;
				} catch (Exception e) {
					throw new SSLFTPException(e.Message);
				}
			}

			
			/// <summary>
			/// Imports the specified certificate into the <c>LocalMachine</c> location and trusted root CA store.
			/// </summary>
			/// <param name="certificate">The certificate that should be imported.</param>
			public static void ImportCACertificate(SSLFTPCertificate certificate) {
				// Writing to the LocalMachine root store usually needs administrative rights, and
				// a failure comes back as SSLFTPException.
				ImportIntoStore(certificate, SSLFTPStoreLocation.LocalMachine, 
					SSLFTPStoreName.TrustedRootCAs);
			}

			/// <summary>
			/// Returns a list of all the certificates in the specified store configuration.
			/// </summary>
			/// <param name="location">The store's location.</param>
			/// <param name="name">The store's name.</param>
			/// <returns>An array of <see cref="SSLFTPCertificate"/> objects.</returns>
			public static SSLFTPCertificate[] GetCertificates(SSLFTPStoreLocation location, SSLFTPStoreName name) {
				// The store is disposed when the method returns, while the wrappers created from
				// it are returned to the caller, so each one must stay usable after the store
				// closes.
				using (CertificateStore store = GetStore(location, name)) {
					ArrayList ftpCerts = new ArrayList();
					foreach(NativeCertificate certificate in store.GetCertificates()) {
						ftpCerts.Add(new SSLFTPCertificate(certificate));
					}
					// An empty store gives an empty array, not null.
					return (SSLFTPCertificate[])ftpCerts.ToArray(typeof(SSLFTPCertificate));
				}
			}

			/// <summary>
			/// Returns a list of all CA certificates.
			/// </summary>
			/// <returns>An array of <see cref="SSLFTPCertificate"/> objects.</returns>
			public static SSLFTPCertificate[] GetCACertificates() {
				return GetCertificates(SSLFTPStoreLocation.LocalMachine, SSLFTPStoreName.TrustedRootCAs);
			}


			/// <summary>
			/// Removes a certificate from the specified store.
			/// </summary>
			/// <param name="certificate">The certificate that should be deleted.</param>
			/// <param name="location">The store location to delete from.</param>
			/// <param name="name">The store name to delete from.</param>
			public static void RemoveFromStore(SSLFTPCertificate certificate, SSLFTPStoreLocation location, SSLFTPStoreName name) {
				try {
					CertificateStore store = GetStore(location, name);
					store.RemoveCertificate(certificate.certificate);
				} catch (Exception e) {
					// Unlike ImportIntoStore, every exception here is wrapped, including
					// SSLFTPException from the mapping.
					throw new SSLFTPException(e.Message);
				}
			}		
			
			/// <summary>
			/// Removes the specified certificate from the <c>LocalMachine</c> location and trusted root CA store.
			/// </summary>
			/// <param name="certificate">The certificate that should be deleted.</param>
			public static void RemoveCACertificate(SSLFTPCertificate certificate) {
				RemoveFromStore(certificate, SSLFTPStoreLocation.LocalMachine, 
					SSLFTPStoreName.TrustedRootCAs);
			}
			
			#endregion Local store methods
		
			#region Methods
			
			/// <summary>
			/// Gets the common name of the subject.
			/// </summary>
			public string Name {
				get { return certificate.GetCommonName(); }
			}
		
			/// <summary>
			/// Gets the issuer name.
			/// </summary>
			public string IssuerName {
				get { return certificate.GetIssuerName(); }
			}

			/// <summary>
			/// Gets the subject as a <see cref="SSLFTPDistinguishedName"/>
			/// </summary>
			[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
			public SSLFTPDistinguishedName SubjectName {
				get { return new SSLFTPDistinguishedName(certificate.GetSubject()); }
			}

			/// <summary>
			/// Gets the serial number of the certificate as a byte array.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public byte[] SerialNumber {
				get { return certificate.GetSerialNumber(); }
			}

			/// <summary>
			/// Gets the serial number of the certificate.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public string SerialNumberString {
				get { return certificate.GetSerialNumberString(); }
			}

			/// <summary>
			/// Gets the start time of the validity period.
			/// </summary>
			public DateTime EffectiveDate {
				get { return certificate.GetEffectiveDate(); }
			}

			/// <summary>
			/// Gets the end time of the validity period.
			/// </summary>
			public DateTime ExpirationDate {
				get { return certificate.GetExpirationDate(); }
			}

			/// <summary>
			/// Gets the public key associated with the certificate.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public System.Security.Cryptography.RSA PublicKey {
				get { return certificate.GetPublicKey(); }
			}

			/// <summary>
			/// Gets the private key associated with the certificate.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public System.Security.Cryptography.RSA PrivateKey {
				get { return certificate.GetPrivateKey(); }
			}

			/// <summary>
			/// Gets the object identifier of the key algorithm.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public string KeyAlgorithm {
				get { return certificate.GetKeyAlgorithm(); }
			}

			/// <summary>
			/// Gets the key algorithm parameters.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public byte[] KeyAlgorithmParameters {
				get { return certificate.GetKeyAlgorithmParameters(); }
			}

			/// <summary>
			/// Gets the key algorithm parameters.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public string KeyAlgorithmParametersString {
				get { return certificate.GetKeyAlgorithmParametersString(); }
			}
			
			/// <summary>
			/// Gets a list of certificate extensions.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public SSLFTPExtension[] Extensions {
			  get { 
			    // The extensions are read once and cached; later calls return the same array, so
			    // changes a caller makes to it are seen by every other caller.
			    if (extensions == null) {
			      NativeExtension[] ce = certificate.GetExtensions();
			      extensions = new SSLFTPExtension[ce.Length];
			      for (int i = 0; i < ce.Length; i++) {
			        extensions[i] = new SSLFTPExtension(ce[i]);
			      }
			    }
			    return extensions;
			  }
			}
			
			/// <summary>Gets the certificate chain.</summary>
			public SSLFTPCertificate[] Chain {
				get { 
				  // The chain is built on first access and cached, so a chain that changes later
				  // is not seen by this instance.
				  if (chain == null) {
				    NativeCertificate[] certs = certificate.GetCertificateChain().GetCertificates();
				    chain = new SSLFTPCertificate[certs.Length];
				    for (int i =0; i < certs.Length; i++) {
				      chain[i] = new SSLFTPCertificate(certs[i]);
				    }
				  }
				  return chain;
				}
			}
	  
			#endregion methods		
			
			#region Properties 
			
			internal NativeCertificate GetNativeCertificate() {
			  return certificate;
			}
			
			/// <summary>
			/// Gets the name of the certificate file.
			/// </summary>
			/// <value>Returns the name of the certificate file.</value>
			public string CertFile { 
			  get { return certFile; }
			}
			
			/// <summary>
			/// Gets the password used to decrypt the certificate file.
			/// </summary>
			/// <value>Returns the password used to decrypt the certificate file.</value>
			[System.ComponentModel.Browsable(false)]
			public string CertFilePassword {
			  get { return certFilePassword; }
			}
			
			/// <summary>
			/// Gets the name of the file containing the key.
			/// </summary>
			/// <value>Returns the name of the file containing the key.</value>
			public string KeyFile {
			  get { return keyFile; }
			}
			
			/// <summary>
			/// Gets the password used to decrypt the keyfile.
			/// </summary>
			/// <value>Returns the password used to decrypt the file containing the key.</value>
			[System.ComponentModel.Browsable(false)]
			public string KeyFilePassword {
			  get { return keyFilePassword; }
			}
			
			#endregion Properties
			
			#region Private utilities
			
			/// <summary>
			/// Must stay the exact inverse of ToNativeStoreLocation; a location added to one switch
			/// but not the other throws from the default case.
			/// </summary>
			internal static SSLFTPStoreLocation FromNativeStoreLocation(EnterpriseDT.Mentalis.Security.Certificates.StoreLocation location) {
				switch(location) {
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachine:
						return SSLFTPStoreLocation.LocalMachine;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachineEnterprise:
						return SSLFTPStoreLocation.LocalMachineEnterprise;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachineGroupPolicy:
						return SSLFTPStoreLocation.LocalMachineGroupPolicy;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.Services:
						return SSLFTPStoreLocation.Services;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.Users:
						return SSLFTPStoreLocation.Users;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.CurrentUser:
						return SSLFTPStoreLocation.CurrentUser;
					case EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.CurrentUserGroupPolicy:
						return SSLFTPStoreLocation.CurrentUserGroupPolicy;
					default:
						throw new SSLFTPException("Unknown StoreLocation " + location);
				}
			}
			
			internal static EnterpriseDT.Mentalis.Security.Certificates.StoreLocation ToNativeStoreLocation(SSLFTPStoreLocation location) {
				switch(location) {
					case SSLFTPStoreLocation.LocalMachine:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachine;
					case SSLFTPStoreLocation.LocalMachineEnterprise:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachineEnterprise;
					case SSLFTPStoreLocation.LocalMachineGroupPolicy:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.LocalMachineGroupPolicy;
					case SSLFTPStoreLocation.Services:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.Services;
					case SSLFTPStoreLocation.Users:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.Users;
					case SSLFTPStoreLocation.CurrentUser:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.CurrentUser;
					case SSLFTPStoreLocation.CurrentUserGroupPolicy:
						return EnterpriseDT.Mentalis.Security.Certificates.StoreLocation.CurrentUserGroupPolicy;
					default:
						throw new SSLFTPException("Unknown StoreLocation " + location);
				}
			}
			
			internal static SSLFTPStoreName ParseStoreName(string name) {
				// Matching is case-insensitive, so "my" and "MY" both give CurrentUser; a null
				// name throws NullReferenceException before the switch.
				switch(name.ToUpper()) {
					case "ROOT": return SSLFTPStoreName.TrustedRootCAs;
					case "CA": return SSLFTPStoreName.IntermediateCAs;
					case "MY": return SSLFTPStoreName.CurrentUser;
					case "SPC": return SSLFTPStoreName.SoftwarePublishers;
					default: throw new SSLFTPException("Unknown store name " + name);
				}			
			}
			
			/// <summary>
			/// These strings must match ParseStoreName so that a name survives a round trip.
			/// </summary>
			internal static string StoreNameToString(SSLFTPStoreName name) {
				switch(name) {
					case SSLFTPStoreName.TrustedRootCAs: return "ROOT";
					case SSLFTPStoreName.IntermediateCAs: return "CA";
					case SSLFTPStoreName.CurrentUser: return "MY";
					case SSLFTPStoreName.SoftwarePublishers: return "SPC";
					default: throw new SSLFTPException("Unknown store name " + name);
				}			
			}

			#endregion Private utilities
			
			#region IDisposable Members
				/// <summary>
				/// The finalizer disposes the native certificate if Dispose was never called.
				/// </summary>
				~SSLFTPCertificate() {
					if (certificate != null) certificate.Dispose();
					certificate = null;
			}

			/// <summary>
			/// Dispose can be called more than once: the reference is cleared, so a second call
			/// does nothing. After it, any member that uses the certificate throws
			/// NullReferenceException.
			/// </summary>
			public void Dispose() {
				if (certificate != null) certificate.Dispose();
					certificate = null;
				try { GC.SuppressFinalize(this); 
				} catch {}
			}

			#endregion
			
			#region .NET Framework methods
			
			public override string ToString() {
				// For a subject with common name "server", this gives "CN=[server]".
				return "CN=[" + Name + "]";
			}
			
			public string ToLongString(string separator) {
				StringBuilder info = new StringBuilder();
				info.AppendFormat("Name = {0}{1}", Name, separator);
				info.AppendFormat("Issuer Name = {0}{1}", IssuerName, separator);
				info.AppendFormat("Effective Date = {0}{1}", 
				  EffectiveDate.ToShortDateString(), separator);
				info.AppendFormat("Expiration Date = {0}{1}", 
				  ExpirationDate.ToShortDateString(), separator);
				info.AppendFormat("Serial Number = {0}{1}", 
				  SerialNumberString, separator);
				SSLFTPDistinguishedName subjectName;
				// The subject fields are added only if the subject can be read; on failure the
				// text stops after the serial number, and that shorter text is still used by
				// Equals.
				try {
					subjectName = SubjectName;		
					info.AppendFormat("Common Name = {0}{1}", 
					  subjectName.CommonName, separator);
					info.AppendFormat("Country = {0}{1}", 
					  subjectName.CountryName, separator);
					info.AppendFormat("State = {0}{1}", 
					  subjectName.StateOrProvinceName, separator);
					info.AppendFormat("Locality = {0}{1}", 
					  subjectName.LocalityName, separator);
					info.AppendFormat("Street = {0}{1}", 
					  subjectName.StreetAddress, separator);
					info.AppendFormat("Organisation = {0}{1}", 
					  subjectName.OrganizationName, separator);				
					info.AppendFormat("Org. Unit = {0}", 
					  subjectName.OrganizationalUnitName );				
				} catch (Exception) {
				  logger.Debug("Subject not accessible");
				}
				return info.ToString();
			}
						
			public override bool Equals(object obj) {
				if (obj == null) return false;
				if (GetType() != obj.GetType()) return false;
				
				SSLFTPCertificate c = (SSLFTPCertificate)obj;
				// Two certificates are equal when their descriptions match: name, issuer, dates as
				// short dates, serial number and subject fields. Dates are compared only to the
				// day, in the current culture's format.
				string mine = ToLongString("");
				string theirs = c.ToLongString("");
				return mine == theirs;
			}
			
			public override int GetHashCode()
			{
				// Equal certificates have equal serial number strings, since the serial number is
				// part of the text Equals compares, so this hash agrees with Equals.
				return SerialNumberString.GetHashCode();
			}			
			#endregion			
	}
}
