/*
 * A fixed-size dialog that shows a shared file's name, local path, size and timestamps and lets
 * the user pick a new link expiry. The caller must set File, and optionally LocalPath, before the
 * form is shown, because OnLoad builds the rows from them and stacks labels downward through
 * rowTop. Expiry times pass through Host: converted from server UTC to local time for display, and
 * back to server UTC on OK. On OK, ChangesApplied receives a copy of the file with only the expiry
 * changed.
 */
using System;
using System.Drawing;
using System.Globalization;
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
        private DateTimePicker expiryPicker = new DateTimePicker();
        private Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
        private Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private int rowTop = 12;

        /// <summary>
        /// Controls are created here but placed in OnLoad, once the rows above them are known. The
        /// picker shows date and time in the current culture's short patterns.
        /// </summary>
        public FilePropertiesForm(Host host)
        {
            this.host = host;
            Text = "Properties";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            expiryPicker.Format = DateTimePickerFormat.Custom;
            DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
            expiryPicker.CustomFormat = format.ShortDatePattern + " " + format.ShortTimePattern;
            expiryPicker.Width = 200;
            okButton.Click += HandleOkClicked;
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.Add(expiryPicker);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Raised on OK, for a shared file, with a copy of its details holding the new expiry date.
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
            // A timestamp equal to DateTime.MinValue means no value and is shown as "-"; other
            // timestamps are formatted by the host.
            AddRow("Created:", file.ShareCreatedDateUTC > DateTime.MinValue ? host.FormatUtcTimestamp(file.ShareCreatedDateUTC) : "-");
            AddRow("Modified:", file.FileModifiedDateUTC > DateTime.MinValue ? host.FormatUtcTimestamp(file.FileModifiedDateUTC) : "-");
            Controls.Add(new Label { Text = "Link expires:", AutoSize = true, Location = new Point(12, rowTop + 3) });
            expiryPicker.Location = new Point(100, rowTop);
            // Expiry dates are in server UTC; the picker shows local time.
            DateTime expiry = file.ExpiryDateUTC > DateTime.MinValue ? host.ConvertServerUtcToLocalUtc(file.ExpiryDateUTC) : host.GetDefaultExpiryTime();
            // SpecifyKind forces the UTC interpretation whatever Kind the host returned, so
            // ToLocalTime always shifts the value by the local offset.
            expiryPicker.Value = DateTime.SpecifyKind(expiry, DateTimeKind.Utc).ToLocalTime();
            // The picker is disabled for a file that is not shared, matching the early return in
            // HandleOkClicked.
            expiryPicker.Enabled = file.ShareType != ShareType.NoShare;
            // The buttons sit 16 pixels below the picker and the client area ends 12 pixels below
            // them, so the dialog's height follows the number and height of the rows.
            okButton.Location = new Point(298, expiryPicker.Bottom + 16);
            cancelButton.Location = new Point(379, okButton.Top);
            ClientSize = new Size(466, okButton.Bottom + 12);
            base.OnLoad(e);
        }

        private void AddRow(string name, string value)
        {
            // Value labels wrap at 354 pixels wide. GetPreferredSize with a height of 0 lets a
            // long path grow taller instead of being cut off.
            Label valueLabel = new Label { Text = value, Location = new Point(100, rowTop) };
            valueLabel.Size = valueLabel.GetPreferredSize(new Size(354, 0));
            Controls.Add(new Label { Text = name, AutoSize = true, Location = new Point(12, rowTop) });
            Controls.Add(valueLabel);
            // The next row starts 8 pixels below this value label. Starting at 12 with a 13-pixel
            // label, the next row starts at 33.
            rowTop = valueLabel.Bottom + 8;
        }

        private void HandleOkClicked(object sender, EventArgs e)
        {
            if (file.ShareType == ShareType.NoShare) return;   // an unshared file stays unshared
            // Converts the picker's local time to UTC and then to server UTC, the reverse of
            // OnLoad. Every other field is copied unchanged into a new object, so File itself is
            // left as it was.
            ShareFileInfo changed = new ShareFileInfo(file.ShareId, file.FilePath,
                host.ConvertLocalUtcToServerUtc(expiryPicker.Value.ToUniversalTime()), file.SharePath,
                file.ShareCreatedDateUTC, file.ShareModifiedDateUTC, file.SyncDateUTC, file.FileModifiedDateUTC,
                file.ActualFileSize, file.ExpectedFileSize, file.ShareType);
            // ChangesApplied starts with an empty delegate, so it can be raised without a null
            // check. The dialog closes as OK through the button's DialogResult either way.
            ChangesApplied(this, new FileDetailsEventArgs(changed));
        }
    }
}
