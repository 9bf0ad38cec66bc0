using System;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Shows the details of a shared file and lets the user change when its link expires.
    /// </summary>
    public class FilePropertiesForm : Form
    {
        private Host host;
        private ShareFileInfo file;
        private TableLayoutPanel table = new TableLayoutPanel();
        private DateTimePicker expiryPicker = new DateTimePicker();

        public FilePropertiesForm(Host host)
        {
            this.host = host;
            Text = "Properties";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            table.AutoSize = true;
            table.ColumnCount = 2;
            table.Dock = DockStyle.Top;
            expiryPicker.Format = DateTimePickerFormat.Custom;
            expiryPicker.CustomFormat = "g";
            expiryPicker.Width = 200;

            Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            okButton.Click += HandleOkClicked;
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.Add(table);
            Controls.Add(buttons);
        }

        /// <summary>
        /// Raised on OK with a copy of the file's details holding the new expiry date.
        /// </summary>
        public event EventHandler<FileDetailsEventArgs> ChangesApplied = delegate { };

        /// <summary>
        /// The file shown.
        /// </summary>
        public ShareFileInfo File
        {
            get { return file; }
            set { file = value; }
        }

        /// <summary>
        /// The local copy's path, shown only.
        /// </summary>
        public string LocalPath { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            AddRow("Name:", file.FilePath);
            AddRow("Local path:", string.IsNullOrEmpty(LocalPath) ? "-" : LocalPath);
            AddRow("Size:", ((ByteSize)file.ActualFileSize).ToString());
            AddRow("Created:", file.ShareCreatedDateUTC > DateTime.MinValue ? host.FormatUtcTimestamp(file.ShareCreatedDateUTC) : "-");
            AddRow("Modified:", file.FileModifiedDateUTC > DateTime.MinValue ? host.FormatUtcTimestamp(file.FileModifiedDateUTC) : "-");
            table.Controls.Add(new Label { Text = "Link expires:", AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(expiryPicker);
            // Expiry dates are in server UTC; the picker shows local time.
            DateTime expiry = file.ExpiryDateUTC > DateTime.MinValue ? host.ConvertServerUtcToLocalUtc(file.ExpiryDateUTC) : host.GetDefaultExpiryTime();
            expiryPicker.Value = DateTime.SpecifyKind(expiry, DateTimeKind.Utc).ToLocalTime();
            expiryPicker.Enabled = file.ShareType != ShareType.NoShare;
            base.OnLoad(e);
        }

        private void AddRow(string name, string value)
        {
            table.Controls.Add(new Label { Text = name, AutoSize = true });
            table.Controls.Add(new Label { Text = value, AutoSize = true, MaximumSize = new Size(360, 0) });
        }

        private void HandleOkClicked(object sender, EventArgs e)
        {
            ShareFileInfo changed = new ShareFileInfo(file.ShareId, file.FilePath,
                host.ConvertLocalUtcToServerUtc(expiryPicker.Value.ToUniversalTime()), file.SharePath,
                file.ShareCreatedDateUTC, file.ShareModifiedDateUTC, file.SyncDateUTC, file.FileModifiedDateUTC,
                file.ActualFileSize, file.ExpectedFileSize, file.ShareType);
            ChangesApplied(this, new FileDetailsEventArgs(changed));
        }
    }
}
