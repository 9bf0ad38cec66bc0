using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using SftpPlumbing;
using SFTPMessage = EnterpriseDT.Net.Ftp.Ssh.SFTPMessage;

namespace LstatMessages
{
    /// <summary>
    /// Asks for the status of a path. The path is always encoded as UTF-8, whatever encoding other
    /// requests use.
    /// </summary>
    class LstatRequest : SFTPMessage
    {
        private string path;

        internal override string Name
        {
            get { return "SSH_FXP_LSTAT"; }
        }
        internal string Path
        {
            get { return path; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:LstatRequest"/> class.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="path">The path.</param>
        internal LstatRequest(int ID, string path)
            : base(SSH2_FXP.SSH_FXP_LSTAT)
        {
            addRequestId(ID);
            this.path = path;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:LstatRequest"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="len">The len.</param>
        internal LstatRequest(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_LSTAT, len)
        {
            addRequestId(reader.ReadInt32());
            // Decodes as UTF-8 to match ToBytes. Any other encoding would garble paths that are
            // not ASCII.
            path = Encoding.UTF8.GetString(reader.ReadString());
        }

        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            byte[] path = Encoding.UTF8.GetBytes(this.path);
            // The length counts encoded bytes, not characters. The path "é" is 2 UTF-8 bytes,
            // giving 1 + 4 + 4 + 2 = 11.
            m.WriteUInt32(1 + 4 + 4 + path.Length);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            m.WriteString(path);
            return m.ToByteArray();
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder(base.ToString());
            buffer.Append(Environment.NewLine).Append("path=").Append(path);
            return buffer.ToString();
        }
    }
}
