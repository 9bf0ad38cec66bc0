using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using HexConversion;
using SftpPlumbing;

namespace FsetstatMessages
{
    /// <summary>
    /// Sets attributes on an open file, named by the handle from an earlier open.
    /// </summary>
    class FsetstatRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
    {
        private byte[] handle;
        private FileAttributes2 attributes;

        internal override string Name
        {
            get { return "SSH_FXP_FSETSTAT"; }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetHandle()
        {
            return handle;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal FileAttributes2 GetAttributes()
        {
            return attributes;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FsetstatRequest"/> class.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="handle">The handle.</param>
        /// <param name="attrs">The attrs.</param>
        public FsetstatRequest(int ID, byte[] handle, FileAttributes2 attrs)
            : base(SSH2_FXP.SSH_FXP_FSETSTAT)
        {
            addRequestId(ID);
            this.handle = handle;
            this.attributes = attrs;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FsetstatRequest"/> class.
        /// </summary>
        /// <param name="reader">The SSH data reader.</param>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        internal FsetstatRequest(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_FSETSTAT, len)
        {
            addRequestId(reader.ReadInt32());
            handle = reader.ReadString();
            // The attributes follow the handle directly, so they must be read after it.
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
            byte[] attrsData = this.attributes.ToByteArray();
            // Length is 1 + 4 + (4 + handle bytes) + attribute bytes. For example, an 8-byte
            // handle with 12 attribute bytes gives 29. A null handle or null attributes throws.
            m.WriteUInt32(1 + 4 + 4 + this.handle.Length + attrsData.Length);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            m.WriteString(handle);
            // Raw attribute bytes with no length prefix, the same layout as Mkdir.
            m.WriteBytes(attrsData);

            return m.ToByteArray();
        }

        /// <summary>
        /// Converts the <see cref="T:FsetstatRequest"/> instance to a human-readable string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(base.ToString());
            builder.Append(Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHexString(handle));
            builder.Append(Environment.NewLine).Append("attributes=").Append(attributes.ToString());

            return builder.ToString();
        }

    }
}
