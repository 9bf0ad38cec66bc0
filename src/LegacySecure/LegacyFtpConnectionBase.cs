using System;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Forms;
using FtpPropertyModel;

namespace LegacySecure
{
    /// <summary>
    /// The connection dialog of the designer's "Edit Connection..." verb: one tab with the
    /// connection's general settings and one (protocolTabPage) with its FTP protocol settings,
    /// the categories whose names begin with "FTP".
    /// </summary>
    [Obsolete("This component is no longer supported.")]
    internal class LegacyFtpConnectionBase : Form
    {
        protected TabControl tabControl = new TabControl();
        protected TabPage protocolTabPage = new TabPage("Protocol");

        public LegacyFtpConnectionBase(ExFTPConnection conn)
        {
            Text = "Connection";
            Size = new Size(420, 520);
            StartPosition = FormStartPosition.CenterParent;
            TabPage connectionTabPage = new TabPage("Connection");
            connectionTabPage.Controls.Add(NewEditor(conn, false));
            protocolTabPage.Controls.Add(NewEditor(conn, true));
            tabControl.Dock = DockStyle.Fill;
            tabControl.TabPages.Add(connectionTabPage);
            tabControl.TabPages.Add(protocolTabPage);
            Controls.Add(tabControl);
        }

        /// <summary>An editor of the connection showing the FTP categories or the others.</summary>
        private static FTPConnectionEditor NewEditor(ExFTPConnection conn, bool ftpCategories)
        {
            FTPConnectionProperties props = new FTPConnectionProperties();
            props.LoadProperties(conn, true);
            foreach (PropertyCategory c in props.GetSortedCategories())
                props.AddCategory(c.Name, c.GetDisplayName(), c.Name.StartsWith("FTP") == ftpCategories);
            FTPConnectionEditor editor = new FTPConnectionEditor();
            editor.Dock = DockStyle.Fill;
            editor.Connection = conn;
            editor.Properties = props;
            return editor;
        }
    }
}
