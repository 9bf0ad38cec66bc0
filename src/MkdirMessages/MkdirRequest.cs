using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using SftpPlumbing;

namespace MkdirMessages
{
    /// <summary>
    /// Creates a directory. Unlike Lstat, the path uses the encoding passed in, so both ends must
    /// agree on it.
    /// </summary>
    class MkdirRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
    {
        private string path;
        private FileAttributes2 attributes;
        private Encoding encoding;

        internal override string Name
        {
            get { return "SSH_FXP_MKDIR"; }
        }
        internal string Path
        {
            get { return path; }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal FileAttributes2 GetAttributes()
        {
            return attributes;
        }

        /// <summary>
        /// Creates a new <see cref="T:MkdirRequest"/> instance.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="path">The path where the directory should be created.</param>
        /// <param name="attrs">The <see cref="T:FileAttributes2"/> of the directory.</param>
        /// <param name="encoding">The encoding used to encode strings.</param>
        public MkdirRequest(int ID, string path, FileAttributes2 attrs, Encoding encoding)
            : base(SSH2_FXP.SSH_FXP_MKDIR)
        {
            addRequestId(ID);
            this.path = path;
            this.attributes = attrs;
            this.encoding = encoding;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:MkdirRequest"/> class.
        /// </summary>
        /// <param name="reader">The SSH data reader.</param>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        /// <param name="encoding">The encoding used to encode strings.</param>
        internal MkdirRequest(SSHDataReader reader, int len, Encoding encoding)
            : base(SSH2_FXP.SSH_FXP_MKDIR, len)
        {
            addRequestId(reader.ReadInt32());
            this.encoding = encoding;
            // The encoding has to be set before the path is decoded, and the attributes are read
            // after the path because they follow it on the wire.
            path = encoding.GetString(reader.ReadString());
            attributes = new FileAttributes2(reader);
        }

        /// <summary>
        /// Returns the byte[] array representation of this message, i.e. the data to send,
        /// excluding the length field.
        /// </summary>
        /// <remarks>Extending classes should implement this in derived methods.</remarks>
        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            byte[] path = encoding.GetBytes(this.path);
            // The attributes are serialized first so their size can be counted in the length field
            // before anything is written.
            byte[] attrsData = this.attributes.ToByteArray();
            // The path gets a 4-byte length prefix. The attribute bytes are written raw, so only
            // their own size is added.
            m.WriteUInt32(1 + 4 + 4 + path.Length + attrsData.Length);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            m.WriteString(path);
            // Appended without a length prefix. The reader knows where the attributes end from
            // their own structure.
            m.WriteBytes(attrsData);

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
            StringBuilder builder = new StringBuilder(base.ToString());
            builder.Append(Environment.NewLine).Append("path=").Append(path);
            builder.Append(Environment.NewLine).Append("attributes=").Append(attributes.ToString());
            return builder.ToString();
        }
    }

}
