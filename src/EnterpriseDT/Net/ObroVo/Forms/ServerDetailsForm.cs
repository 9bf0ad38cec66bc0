/*
 * A dialog that edits a server address, user name and password. It is prefilled from a
 * ServerDetails and hands back a new ServerDetails built from the boxes. OK is enabled only while
 * the address holds something other than white space.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Asks for the share server's address and the user's sign-in.
    /// </summary>
    public class ServerDetailsForm : Form
    {
        private TextBox addressBox = new TextBox();
        private TextBox userNameBox = new TextBox();
        private TextBox passwordBox = new TextBox();
        private Button okButton = new Button();

        public ServerDetailsForm(ServerDetails details)
        {
            Text = "ObroVo Server";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 150);

            // Rows are 30 pixels apart, and AddField sets each label 3 pixels below its box's top
            // so the text lines up.
            AddField("Server address:", addressBox, 12, details.ServerAddress);
            AddField("User name:", userNameBox, 42, details.UserName);
            AddField("Password:", passwordBox, 72, details.Password);
            passwordBox.UseSystemPasswordChar = true;
            // The handler is attached after AddField has filled the box, so the prefilled value
            // does not trigger it. The explicit check further down sets the starting state
            // instead.
            addressBox.TextChanged += delegate { okButton.Enabled = addressBox.Text.Trim().Length > 0; };

            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(162, 112);
            // For example, a prefilled address of only spaces leaves OK disabled until real text
            // is typed.
            okButton.Enabled = addressBox.Text.Trim().Length > 0;
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(243, 112) };
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// The details entered.
        /// </summary>
        public ServerDetails Details
        {
            // Builds a new object on each read. The address is trimmed, while the user name and
            // password are taken exactly as typed.
            get { return new ServerDetails(addressBox.Text.Trim(), userNameBox.Text, passwordBox.Text); }
        }

        /// <summary>
        /// A null value shows as an empty box. Each label sits at x 12 and its box at x 110 on the
        /// same row.
        /// </summary>
        private void AddField(string label, TextBox box, int y, string value)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
            box.Location = new Point(110, y);
            box.Width = 208;
            box.Text = value ?? "";
            Controls.Add(box);
        }
    }
}
