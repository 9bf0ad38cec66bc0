/*
 * Builds a list-view row for one FTP file and keeps it in step with that file's details. The
 * constructor walks the column headers in order and adds one text value per Name, Date or Size
 * column, so the row's subitem positions line up with the column positions. The FileName, Size and
 * ModifiedTime setters update the wrapped FTPFile and then use GetColumnIndex to rewrite the
 * matching cell. The file object is held by reference, so changes made through this item are
 * visible to anyone else holding the same FTPFile.
 */
using System;

using System.Drawing;
using System.Windows.Forms;

using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Forms
{
    /// <summary> This class encapsulates a ListViewItem, representing
    /// a file on an FTP server.
    /// 
    /// </summary>
    public class FTPFileListItem : ListViewItem
    {
        private FTPFile file;
        private ListView.ColumnHeaderCollection columns;

        /// <summary> Create a new file-item.</summary>
        /// <param name="file">File information.
        /// </param>
        /// <param name="columns">Columns collection, to determine format.
        /// </param>
        protected internal FTPFileListItem(FTPFile file, ListView.ColumnHeaderCollection columns) : this(file, columns, - 1)
        {
        }

        /// <summary> Create a new file-item.</summary>
        /// <param name="file">File information.
        /// </param>
        /// <param name="columns">Columns collection, to determine format.
        /// </param>
        /// <param name="imageIndex">ImageList index of image to use.
        /// </param>
        protected internal FTPFileListItem(FTPFile file, ListView.ColumnHeaderCollection columns, int imageIndex)
        {
            this.file = file;
            this.columns = columns;

            // UTC times are converted to local time on the shared FTPFile itself, so the date
            // shown and later sorting by date both use local time.
            if (file.LastModified.Kind == DateTimeKind.Utc)
            {
                file.LastModified = file.LastModified.ToLocalTime();
            }

            // build the columns
            foreach (FTPColumnHeader col in columns)
            {
                // Every header in the collection is cast to FTPColumnHeader, and Date headers are
                // cast again to FTPDateColumnHeader to read their format string.
                switch (col.Type)
                {
                    case FTPColumnHeader.ColumnType.Name:
                        AddColumn(file.Name);
                        break;
                    case FTPColumnHeader.ColumnType.Date:
                        // DateTime.MinValue is treated as no known date and is shown as a dash
                        // instead of a formatted value.
                        if (file.LastModified != DateTime.MinValue)
                        {
                            AddColumn(file.LastModified.ToString(((FTPDateColumnHeader)col).Format));
                        }
                        else
                        {
                            AddColumn("-");
                        }
                        break;
                    case FTPColumnHeader.ColumnType.Size:
                        // Directories and links get an empty size cell, since only regular files
                        // are given a formatted byte count.
                        AddColumn(((file.Dir || file.Link)? "": ByteSizeFormatter.Format(file.Size)));
                        break;
                }
            }
            
            // set the image
            if (imageIndex >= 0)
            {
                this.ImageIndex = imageIndex;
            }
            else
            {
                // When no image index is passed (the shorter constructor passes -1), the image is
                // chosen by kind: 0 for directories, 2 for links and 1 for ordinary files.
                if (file.Dir)
                {
                    ImageIndex = 0;
                }
                else if (file.Link)
                {
                    ImageIndex = 2;
                }
                else
                {
                    ImageIndex = 1;
                }
            }
        }

        private void AddColumn(string val)
        {
            // The first value becomes the item's own Text, which is subitem 0; later values are
            // appended, so the cell order follows the column order.
            if (this.Text == null || this.Text.Length == 0)
            {
                this.Text = val;
            }
            else
            {
                SubItems.Add(val);
            }
        }

        /// <summary>
        /// Returns the position of the first column of the given type, which is also its subitem
        /// index; with columns Name, Size, Date, a Date lookup returns 2.
        /// </summary>
        private int GetColumnIndex(FTPColumnHeader.ColumnType type)
        {
            int i = 0;
            foreach (FTPColumnHeader col in columns)
            {
                if (col.Type == type)
                {
                    return i;
                }
                i++;
            }
            // can't happen
            return - 1;
        }

        public FTPFile FileInfo
        {
            get
            {
                return file;
            }
        }

        public string FileName
        {
            get
            {
                return file.Name;
            }

			set
			{
				file.Name = value;
				SubItems[GetColumnIndex(FTPColumnHeader.ColumnType.Name)].Text = value;
			}
        }

        public long Size
        {
            get
            {
                return file.Size;
            }

			set
			{
				file.Size = value;
				SubItems[GetColumnIndex(FTPColumnHeader.ColumnType.Size)].Text = ((file.Dir || file.Link)? "" : ByteSizeFormatter.Format(file.Size));
			}
        }

        public DateTime ModifiedTime
        {
            get
            {
                return file.LastModified;
            }

            set
            {
                // set the value
                file.LastModified = value;
                // update the GUI
                int col = this.GetColumnIndex(FTPColumnHeader.ColumnType.Date);
                // The header at the same index supplies the format, so the edited cell uses the
                // same format as the one set when the row was built.
                FTPDateColumnHeader dateCol = (FTPDateColumnHeader)columns[col];
                SubItems[col].Text = file.LastModified.ToString(dateCol.Format);
            }
        }
	

    }
}
