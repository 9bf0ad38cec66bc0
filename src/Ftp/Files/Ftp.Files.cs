using System.Text;
using System.IO;
using System;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using SftpSubsystem;
using SftpPlumbing;

namespace Ftp.Files
{
	/// <summary>
	/// Implements a File representation for file handles
	/// </summary>
	internal class SftpFileEntry {

		private static Logger log = Logger.GetLogger("SFTPFile");

		private string name;
		private string longname;
		private byte[] handleBytes;
		private SftpSubsystem2 sftp;
		private FileAttributes2 attr;
		private string path;

		/// <summary>
		/// Loads the attributes lazily on first use and caches them. A server error or a missing
		/// session yields empty attributes rather than an exception, and the listing line is then
		/// rebuilt from whatever was loaded.
		/// </summary>
		public FileAttributes2 GetAttributes()
		{
			if (attr == null) {

				try {
					if (sftp != null) {
						attr = sftp.GetAttributes(path);
					}
					else {
						attr = new FileAttributes2();
					}
				}
				catch (SFTPException) {
					attr = new FileAttributes2();
				}
				longname = GetLongName(attr);
			}

			return attr;
		}

		public string Name { get { return name; }}
		public string GetListingLine() { return longname; }
		public void SetListingLine(string value) { longname = value; }
		public string GetFullPath() { return path; }

		public bool IsReadable() { return GetAttributes().IsReadable(); }
		public bool IsWritable() { return GetAttributes().IsWritable(); }
		public bool IsExecutable() { return GetAttributes().IsExecutable(); }
		public bool IsDirectory() { return GetAttributes().IsDirectory(); }
		public bool IsLink() { return GetAttributes().IsSymbolicLink(); }

		public bool IsOpen() {
			if (sftp == null) {
				return false;
			}
			// Open means the session still accepts this handle; an entry without a session is
			// never open.
			return sftp.IsHandleValid(handleBytes);
		}
		public byte[] GetHandle() { return handleBytes; }
		public void SetHandle(byte[] value) { handleBytes = value; }

		internal SftpSubsystem2 GetFileSystem() { return sftp; }

		/**
		* Constructs a file instance.
		* 
		* @param path the absolute path this file represents
		* @param attr the file attributes
		* @param sftp the SFTPv3SubsystemClient instance
		*/
		public SftpFileEntry(string path, FileAttributes2 attr, SftpSubsystem2 sftp) : this(path, null, attr, sftp)
        {
		}

		/**
		* Constructs a file instance.
		* 
		* @param path the absolute pathe this file represents
		* @param longname the full file information as reported by the server
		* @param attr the file attributes
		* @param sftp the SFTPv3SubsystemClient instance
		*/
		public SftpFileEntry(string path, string longname, FileAttributes2 attr, SftpSubsystem2 sftp) {

			this.path = path;
			this.attr = attr;
			this.sftp = sftp;

			name = GetName(path);

			this.longname = longname;
			// Only when the server sent no listing line is one built from the attributes; without
			// attributes it stays null until GetAttributes runs.
			if (longname == null && attr != null) {
				this.longname = GetLongName(attr);
			}
		}

		private string GetName(string path) {

			// Only '/' is a separator. "/home/a.txt" gives "a.txt"; a trailing slash gives an
			// empty name.
			int ind = path.LastIndexOf("/");

			if (ind >= 0) {
				return path.Substring(ind + 1);
			}
			else {
				return path;
			}
		}

		/// <summary>
		/// Returns X spaces for padding, or an empty string when X is zero or negative, so a value
		/// wider than its column simply pushes the line out.
		/// </summary>
		private string SPlenX(int X) { return ((X > 0) ? new string(' ', X) : ""); }

		/// <summary>
		/// Build a pseudo long listing string from the file attributes (Unix Style)
		/// </summary>
		/// <param name="attr"></param>
		/// <returns></returns>
		private string GetLongName(FileAttributes2 attr) {

			StringBuilder strBld = new StringBuilder();
			
			// Permissions and Flags
			
			string flags = attr.GetFlags();
			// Flags are right-aligned in 10 columns and followed by a fixed link count of 1, as in
			// "-rw-r--r--   1 ".
			strBld.Append(SPlenX(10 - flags.Length)).Append(flags).Append("   1 ");

			// User and Group

			strBld.Append(attr.GetUserID()).Append(SPlenX(8 - attr.GetUserID().Length)).Append(" ");
			strBld.Append(attr.GetGroupID()).Append(SPlenX(8 - attr.GetGroupID().Length)).Append(" ");

			// String size

			string filesize = Convert.ToString(attr.Size);
			strBld.Append(SPlenX(8 - filesize.Length)).Append(filesize).Append(" ");

			// Date
			
			string date = attr.GetStringDate();
			strBld.Append(SPlenX(12 - date.Length)).Append(date).Append(" ");

			// Finally add the filename
			strBld.Append(name);

			return strBld.ToString();
		}

		public void Close() {
			// Closes through the session using this entry's handle, so a session is required here.
			sftp.CloseDirectory(this);
		}

		public override string ToString() {
			// Calls GetAttributes and IsOpen, so it may trigger a server request the first time it
			// is used.
			return Name + " [AP=" + GetFullPath() + ", O=" + (IsOpen()) + ", " + GetAttributes() + ", LN=" + GetListingLine() + "]";
		}
	}
}
