using System.Windows.Forms;

namespace CertificateUI
{
    /// <summary>Asks for a password; the caller sets the title.</summary>
    class PasswordDialog : Form
    {
        private TextBox passwordBox = new TextBox();

        public PasswordDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(320, 70);
            passwordBox.UseSystemPasswordChar = true;
            passwordBox.SetBounds(10, 10, 300, 20);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(150, 40, 75, 23);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(235, 40, 75, 23);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { passwordBox, ok, cancel });
        }

        /// <summary>The password entered.</summary>
        public string Password
        {
            get { return passwordBox.Text; }
        }
    }
}
