/*
 * A small fixed-size modal dialog that asks for a password and masks the characters typed; its OK
 * and Cancel buttons set the dialog result, and the caller reads Password after ShowDialog
 * returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CertificateUI
{
    /// <summary>Asks for the password of a certificate or key file.</summary>
    internal class PasswordDialog : Form
    {
        private TextBox passwordBox = new TextBox();

        public PasswordDialog()
        {
            Text = "Password";
            ClientSize = new Size(300, 72);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            passwordBox.UseSystemPasswordChar = true;
            passwordBox.SetBounds(8, 8, 284, 24);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(124, 40, 80, 24);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(212, 40, 80, 24);
            Controls.AddRange(new Control[] { passwordBox, ok, cancel });
            // Enter presses OK and Escape presses Cancel; because both buttons carry a
            // DialogResult, either one closes the dialog when it is shown modally.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The password entered.</summary>
        public string Password { get { return passwordBox.Text; } }
    }
}
