/*
 * Two certificate windows built on the library's SSL certificate API, both working in the current
 * user's store location. CertForm lists the certificates of a chosen store in a detail view. It
 * reloads the list when the form loads, when the store selection changes, and after each import or
 * removal, and it reports any failure in a message box instead of throwing. CertificatePrompt
 * builds a throwaway modal list of the personal store's certificates and returns the one the user
 * picks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Net.Ftp.Design
{
    /// <summary>
    /// Certificate manager: lists the certificates of a store (the current user's personal
    /// store at first), imports certificate files into it and removes certificates from it.
    /// </summary>
    public class CertForm : Form
    {
        private ComboBox storeBox = new ComboBox();
        private ListView list = new ListView();
        private Button importButton = new Button();
        private Button removeButton = new Button();
        private Button closeButton = new Button();

        public CertForm()
        {
            Text = "Certificate Manager";
            ClientSize = new Size(560, 320);
            storeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The store list offers four stores; selecting index 0 makes the current user's
            // personal store the first one shown.
            storeBox.Items.AddRange(new object[] { SSLFTPStoreName.CurrentUser, SSLFTPStoreName.TrustedRootCAs, SSLFTPStoreName.IntermediateCAs, SSLFTPStoreName.SoftwarePublishers });
            storeBox.SetBounds(8, 8, 200, 24);
            storeBox.SelectedIndex = 0;
            // The handler is attached after the first selection is set, so no reload runs during
            // construction; the Load handler does the first fill.
            storeBox.SelectedIndexChanged += delegate { Reload(); };
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Columns.Add("Name", 180);
            list.Columns.Add("Issuer", 200);
            list.Columns.Add("Expires", 100);
            list.SetBounds(8, 40, 544, 240);
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            importButton.Text = "Import...";
            importButton.SetBounds(8, 288, 90, 24);
            importButton.Click += delegate { Import(); };
            removeButton.Text = "Remove";
            removeButton.SetBounds(104, 288, 90, 24);
            removeButton.Click += delegate { Remove(); };
            closeButton.Text = "Close";
            closeButton.SetBounds(462, 288, 90, 24);
            closeButton.DialogResult = DialogResult.OK;
            // Close is anchored to the bottom right and the other buttons to the bottom left, so
            // all of them stay on the bottom edge when the form is resized.
            foreach (Button b in new Button[] { importButton, removeButton, closeButton })
                b.Anchor = AnchorStyles.Bottom | (b == closeButton ? AnchorStyles.Right : AnchorStyles.Left);
            Controls.AddRange(new Control[] { storeBox, list, importButton, removeButton, closeButton });
            AcceptButton = closeButton;
            Load += delegate { Reload(); };
        }

        /// <summary>
        /// The cast holds because the drop-down list contains only store names and always has a
        /// selection.
        /// </summary>
        private SSLFTPStoreName StoreName { get { return (SSLFTPStoreName)storeBox.SelectedItem; } }

        private void Reload()
        {
            // The list is cleared before the store is read, so a failed read leaves it empty
            // rather than showing the previous store.
            list.Items.Clear();
            try
            {
                foreach (SSLFTPCertificate c in SSLFTPCertificate.GetCertificates(SSLFTPStoreLocation.CurrentUser, StoreName))
                {
                    ListViewItem item = new ListViewItem(new string[] { c.Name, c.IssuerName, c.ExpirationDate.ToShortDateString() });
                    // The certificate object is kept in the Tag so that Remove can pass it back to
                    // the store.
                    item.Tag = c;
                    list.Items.Add(item);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, Text);
            }
        }

        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Certificates (*.cer;*.crt;*.pem;*.pfx;*.p12)|*.cer;*.crt;*.pem;*.pfx;*.p12|All files (*.*)|*.*";
                // Cancelling the file dialog returns at once and skips the reload.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // The file is read into a certificate and added to the selected store;
                    // failures are shown, and the list is reloaded either way.
                    SSLFTPCertificate.ImportIntoStore(SSLFTPCertificate.CreateFromFile(dialog.FileName), SSLFTPStoreLocation.CurrentUser, StoreName);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message, Text);
                }
            }
            Reload();
        }

        private void Remove()
        {
            // Each selected certificate is removed on its own, so one failure shows a message and
            // the loop carries on with the rest; the list is reloaded once at the end.
            foreach (ListViewItem item in list.SelectedItems)
            {
                try
                {
                    SSLFTPCertificate.RemoveFromStore((SSLFTPCertificate)item.Tag, SSLFTPStoreLocation.CurrentUser, StoreName);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message, Text);
                }
            }
            Reload();
        }
    }

    /// <summary>Lets the user pick a certificate of the current user's personal store.</summary>
    internal static class CertificatePrompt
    {
        /// <summary>
        /// The same prompt with the default title.
        /// </summary>
        internal static SSLFTPCertificate PromptForCertificate(Form parent, bool promptForPrivateKey)
        {
            return PromptForCertificate(parent, null, promptForPrivateKey);
        }

        /// <summary>The chosen certificate, or null if the user cancelled; with <paramref name="promptForPrivateKey"/> only certificates with a private key are offered.</summary>
        internal static SSLFTPCertificate PromptForCertificate(Form parent, string dialogTitle, bool promptForPrivateKey)
        {
            using (Form form = new Form())
            {
                form.Text = dialogTitle ?? "Select a certificate";
                form.ClientSize = new Size(420, 260);
                form.StartPosition = FormStartPosition.CenterParent;
                ListBox box = new ListBox();
                box.SetBounds(8, 8, 404, 210);
                // With promptForPrivateKey set, only certificates whose native certificate reports
                // a private key are listed; otherwise every certificate of the store is listed.
                foreach (SSLFTPCertificate c in SSLFTPCertificate.GetCertificates(SSLFTPStoreLocation.CurrentUser, SSLFTPStoreName.CurrentUser))
                    if (!promptForPrivateKey || c.GetNativeCertificate().GetPrivateKey() != null)
                        box.Items.Add(c);
                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(242, 228, 80, 24);
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(332, 228, 80, 24);
                form.Controls.AddRange(new Control[] { box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Closing or cancelling returns null; pressing OK with nothing selected also
                // returns null, because SelectedItem is then null.
                if (form.ShowDialog(parent) != DialogResult.OK)
                    return null;
                return (SSLFTPCertificate)box.SelectedItem;
            }
        }
    }
}
