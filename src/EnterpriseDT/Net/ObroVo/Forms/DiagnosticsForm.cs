using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Shows the program's log file (ObroVo.log in the local application-data folder).
    /// </summary>
    public class DiagnosticsForm : Form
    {
        private TextBox logBox = new TextBox();

        public DiagnosticsForm()
        {
            Text = "ObroVo Diagnostics";
            ClientSize = new Size(640, 400);
            logBox.Multiline = true;
            logBox.ReadOnly = true;
            logBox.ScrollBars = ScrollBars.Both;
            logBox.WordWrap = false;
            logBox.Font = new Font(FontFamily.GenericMonospace, 8.25f);
            logBox.Dock = DockStyle.Fill;
            Controls.Add(logBox);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            string path = Path.Combine(MainApplication.LocalAppDataRoot, "ObroVo.log");
            try
            {
                // The log is open for writing by the program, so it is read with sharing allowed.
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    logBox.Text = reader.ReadToEnd();
                }
            }
            catch (IOException ex)
            {
                logBox.Text = ex.Message;
            }
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }
    }
}
