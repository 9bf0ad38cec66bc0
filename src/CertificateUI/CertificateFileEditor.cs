/*
 * Lets a user pick a client certificate file, both as a design-time property editor and through
 * static helpers. ShowCertificateDialog runs one flow: a file dialog, an extension check, a
 * password prompt for PFX/P12 files, then a load chosen by extension. It can also ask for a
 * separate PVK private key file and its password. Every cancel and every load failure returns
 * null, and EditValue then keeps the old value.
 */
using System;
using EnterpriseDT.Net.Ftp.Ssl;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Drawing.Design;

namespace CertificateUI
{
	[Obsolete("This component is no longer supported.", false)]
	class CertificateFileEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			// Modal makes the designer show a button that calls EditValue, which opens its own
			// dialogs.
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object oldValue)
		{
			// A null parent and true ask for a private key too. For PFX/P12 files that request is
			// dropped inside the dialog flow.
			SSLFTPCertificate newValue = BrowseCertificate (null, true);
			if (newValue == null)
			{
				// Null means the user cancelled or loading failed, so the property stays
				// unchanged.
				return oldValue;
			}
			return newValue;
		}

		public static SSLFTPCertificate BrowseCertificate(Form parent, bool loadPrivateKeyFromPFX)
		{
			return ShowCertificateDialog (parent, "Choose a client certificate file", loadPrivateKeyFromPFX, false);
		}

		public static SSLFTPCertificate BrowseCertificateWithPassword(Form parent, string acceptedPassword, bool loadPrivateKeyFromPFX)
		{
			// Opens the same dialog and title as BrowseCertificate, with the FIPS flag off.
			return ShowCertificateDialog (parent, "Choose a client certificate file", loadPrivateKeyFromPFX, false);
		}

		public static SSLFTPCertificate ShowCertificateDialog(Form parent, string title, bool loadPrivateKeyFromPFX, bool useFipsCompliantSSL)
		{
			OpenFileDialog fileOpen = new OpenFileDialog ();
			fileOpen.Title = title;
			fileOpen.Filter = "Certificate Files (*.cer,*.pem,*.pfx,*.p12)|*.cer;*.pem;*.pfx;*.p12";
			fileOpen.DefaultExt = "cer";
			if (fileOpen.ShowDialog(parent) != DialogResult.OK)
			{
				return null;
			}
			string certFile = fileOpen.FileName;
			// The upper-cased comparison ignores case, so "client.Pfx" passes. The filter only
			// limits what is listed, and a typed name with any other extension is rejected here.
			if (!certFile.ToUpper().EndsWith(".CER") && !certFile.ToUpper().EndsWith(".PEM") && !certFile.ToUpper().EndsWith(".PFX") && !certFile.ToUpper().EndsWith(".P12"))
			{
				MessageBox.Show(parent, "Please select a file with one of the following extensions: cer, pem, pfx, p12.", "Unrecognized Certificate File", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return null;
			}
            string pfxPassword = null;
            if (certFile.ToUpper().EndsWith(".PFX") || certFile.ToUpper().EndsWith(".P12"))
            {
                PasswordDialog t = new PasswordDialog();
                t.Text = "Please enter the password of the PFX/P12 File";
                if (t.ShowDialog(parent) != DialogResult.OK)
                {
                    return null;
                }
                pfxPassword = t.Password;
                // A PFX/P12 file is loaded with its own password, so the later PVK step is skipped
                // by clearing this flag.
                loadPrivateKeyFromPFX = false;
            }

			SSLFTPCertificate cert = null;
			try
			{
				if (certFile.ToUpper().EndsWith(".CER"))
				{
					cert = SSLFTPCertificate.CreateFromCER(certFile);
				}
				else if (certFile.ToUpper().EndsWith(".PEM"))
				{
					cert = SSLFTPCertificate.CreateFromPEM(certFile);
				}
				else if (certFile.ToUpper().EndsWith(".PFX") || certFile.ToUpper().EndsWith(".P12"))
				{
					cert = SSLFTPCertificate.CreateFromPFX(certFile, pfxPassword, useFipsCompliantSSL);
				}
				else
				{
					MessageBox.Show(parent, "Unknown certificate file extension (must be .CER, .PEM, .PFX or P12)", "File Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return null;
				}
			}
			catch (Exception)
			{
				// Any exception from the load calls is reported with one generic message and
				// returns null.
				MessageBox.Show(parent, "Could not read certificate file.", "File Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return null;
			}

			// Reached only for CER/PEM files when the caller asked for a private key.
			if (loadPrivateKeyFromPFX)
			{
				// Reuses the same dialog object with a new title and filter for the PVK file.
				fileOpen.Title = "Choose a private key file";
				fileOpen.Filter = "PVK Files (*.pvk)|*.pvk|All Files (*.*)|*.*";
				fileOpen.DefaultExt = "pvk";
				if (fileOpen.ShowDialog(parent) != DialogResult.OK)
				{
					return null;
				}
                PasswordDialog t = new PasswordDialog();
                t.Text = "Please enter the password of the PVK File";
                if (t.ShowDialog(parent) != DialogResult.OK)
                {
                    return null;
                }
                string privateKeyPassword = t.Password;
                string privateKeyFile = fileOpen.FileName;

				try
				{
					cert.AssociatePrivateKey(privateKeyFile, privateKeyPassword, useFipsCompliantSSL);
				}
				catch (Exception)
				{
					MessageBox.Show(parent, "Could not read private key file.", "File Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return null;
				}
			}

			return cert;
		}
	}
}
