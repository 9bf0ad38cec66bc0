using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace SftpPlumbing
{
	/// <summary>
	/// SFTP version 3 file attributes: size, uid/gid, permissions and access/modification times.
	/// </summary>
	internal class FileAttributes2
	{
		private const int SIZE = 0x1, UIDGID = 0x2, PERMISSIONS = 0x4, ACMODTIME = 0x8;
		private const uint EXTENDED = 0x80000000;
		private const int S_IFMT = 0xF000, S_IFDIR = 0x4000, S_IFLNK = 0xA000, S_IFREG = 0x8000;

		/// <summary>Start of the times the server sends (seconds since 1970, UTC).</summary>
		public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private uint flags;
		private long size;
		private int uid, gid, permissions;
		private long atime, mtime;
		private string owner, group;

		public FileAttributes2() { }

		public FileAttributes2(SSHDataReader reader)
		{
			flags = reader.ReadUInt32();
			if ((flags & SIZE) != 0)
				size = reader.ReadInt64();
			if ((flags & UIDGID) != 0)
			{
				uid = reader.ReadInt32();
				gid = reader.ReadInt32();
			}
			if ((flags & PERMISSIONS) != 0)
				permissions = reader.ReadInt32();
			if ((flags & ACMODTIME) != 0)
			{
				atime = reader.ReadUInt32();
				mtime = reader.ReadUInt32();
			}
			if ((flags & EXTENDED) != 0)
			{
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					reader.ReadString();
					reader.ReadString();
				}
			}
		}

		public long Size
		{
			get { return size; }
			set { size = value; flags |= SIZE; }
		}

		internal bool IsDirectory() { return (permissions & S_IFMT) == S_IFDIR; }

		internal void SetIsDirectory(bool dir)
		{
			permissions = (permissions & ~S_IFMT) | (dir ? S_IFDIR : S_IFREG);
		}

		internal bool IsSymbolicLink() { return (permissions & S_IFMT) == S_IFLNK; }

		internal bool IsReadable() { return (permissions & 0x100) != 0; }

		internal bool IsWritable() { return (permissions & 0x80) != 0; }

		internal bool IsExecutable() { return (permissions & 0x40) != 0; }

		internal int GetPermissions() { return permissions; }

		internal void SetPermissions(int p)
		{
			permissions = p;
			flags |= PERMISSIONS;
		}

		/// <summary>Permissions as in a Unix listing, e.g. "drwxr-xr-x".</summary>
		internal string GetPermissionString()
		{
			StringBuilder sb = new StringBuilder(10);
			int t = permissions & S_IFMT;
			sb.Append(t == S_IFDIR ? 'd' : t == S_IFLNK ? 'l' : '-');
			string rwx = "rwxrwxrwx";
			for (int i = 0; i < 9; i++)
				sb.Append((permissions & (0x100 >> i)) != 0 ? rwx[i] : '-');
			return sb.ToString();
		}

		/// <summary>The flags column of the pseudo long listing.</summary>
		internal string GetFlags() { return GetPermissionString(); }

		internal long GetModifiedTime() { return mtime; }

		internal void SetModifiedTime(int t)
		{
			mtime = (uint)t;
			flags |= ACMODTIME;
		}

		internal DateTime GetModifiedDateTime() { return Epoch.AddSeconds(mtime).ToLocalTime(); }

		internal long GetAccessTime() { return atime; }

		internal void SetAccessTime(long t)
		{
			atime = t;
			flags |= ACMODTIME;
		}

		internal string GetOwner() { return owner != null ? owner : uid.ToString(); }

		internal void SetOwner(string o)
		{
			owner = o;
			uid = int.Parse(o);
			flags |= UIDGID;
		}

		internal string GetGroup() { return group != null ? group : gid.ToString(); }

		internal void SetGroup(string g)
		{
			group = g;
			gid = int.Parse(g);
			flags |= UIDGID;
		}

		internal string GetUserID() { return uid.ToString(); }

		internal string GetGroupID() { return gid.ToString(); }

		/// <summary>Modification date as in a Unix listing: "MMM dd HH:mm", or "MMM dd  yyyy" when old.</summary>
		internal string GetStringDate()
		{
			DateTime d = GetModifiedDateTime();
			if ((DateTime.Now - d).TotalDays > 180)
				return d.ToString("MMM dd  yyyy", System.Globalization.CultureInfo.InvariantCulture);
			return d.ToString("MMM dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		}

		internal byte[] ToByteArray()
		{
			SshWire.PacketWriter w = new SshWire.PacketWriter();
			w.WriteUInt32(flags & ~EXTENDED);
			if ((flags & SIZE) != 0)
				w.WriteUInt64(size);
			if ((flags & UIDGID) != 0)
			{
				w.WriteInt32(uid);
				w.WriteInt32(gid);
			}
			if ((flags & PERMISSIONS) != 0)
				w.WriteInt32(permissions);
			if ((flags & ACMODTIME) != 0)
			{
				w.WriteUInt32((uint)atime);
				w.WriteUInt32((uint)mtime);
			}
			return w.ToByteArray();
		}

		public override string ToString()
		{
			return GetPermissionString() + " " + uid + " " + gid + " " + size + " " + mtime;
		}
	}
}
