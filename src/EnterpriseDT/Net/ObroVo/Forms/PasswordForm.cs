/*
 * A modal dialog that collects a password typed twice. OK stays disabled until both boxes hold the
 * same non-empty text. The caller reads Password once the dialog has closed with OK, and only the
 * first box's text is returned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Asks for the password of a password-protected share, typed twice.
    /// </summary>
    public class PasswordForm : Form
    {
        private TextBox passwordBox = new TextBox();
        private TextBox confirmBox = new TextBox();
        private Button okButton = new Button();

        public PasswordForm()
        {
            Text = "Share Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The chained assignment sets all three flags to false.
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 120);

            Label passwordLabel = new Label { Text = "Password:", Location = new Point(12, 15), AutoSize = true };
            Label confirmLabel = new Label { Text = "Confirm:", Location = new Point(12, 45), AutoSize = true };
            passwordBox.Location = new Point(90, 12);
            confirmBox.Location = new Point(90, 42);
            passwordBox.Width = confirmBox.Width = 198;
            passwordBox.UseSystemPasswordChar = confirmBox.UseSystemPasswordChar = true;
            // Both boxes share one handler, so editing either of them checks the match again.
            passwordBox.TextChanged += HandleTextChanged;
            confirmBox.TextChanged += HandleTextChanged;

            okButton.Text = "OK";
            // A button with a DialogResult closes the modal form with that result when clicked, so
            // OK and Cancel need no click handlers.
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(132, 82);
            // Starts disabled because both boxes start empty. HandleTextChanged is the only code
            // that enables it.
            okButton.Enabled = false;
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 82) };
            // Enter maps to OK and Escape to Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { passwordLabel, passwordBox, confirmLabel, confirmBox, okButton, cancelButton });
        }

        /// <summary>
        /// The password entered.
        /// </summary>
        public string Password
        {
            // Reads only the first box. Whenever the dialog closed through an enabled OK, the
            // confirm box held the same text.
            get { return passwordBox.Text; }
        }

        private void HandleTextChanged(object sender, EventArgs e)
        {
            // OK only once both boxes hold the same, non-empty password.
            okButton.Enabled = passwordBox.Text.Length > 0 && passwordBox.Text == confirmBox.Text;
        }
    }
}
