using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using HexConversion;
using SftpPlumbing;

namespace FstatMessages
{
    /// <summary>
    /// Asks for the status of an open file, named by its handle.
    /// </summary>
    class FstatRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
    {
        private byte[] handle;

        internal override string Name
        {
            get { return "SSH_FXP_FSTAT"; }
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetHandle()
        {
            return handle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FstatRequest"/> class.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="handle">The handle.</param>
        public FstatRequest(int ID, byte[] handle)
            : base(SSH2_FXP.SSH_FXP_FSTAT)
        {
            addRequestId(ID);
            this.handle = handle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FstatRequest"/> class.
        /// </summary>
        /// <param name="reader">The SSH data reader.</param>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        public FstatRequest(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_FSTAT, len)
        {
            addRequestId(reader.ReadInt32());
            // The handle is kept as raw bytes and never decoded, since it is opaque to the client.
            handle = reader.ReadString();
        }

        /// <summary>
        /// Returns the byte[] array representation of this message, i.e. the data to send,
        /// excluding the length field.
        /// </summary>
        /// <remarks>Extending classes should implement this in derived methods.</remarks>
        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            // The handle is written as a string: its 4-byte length plus its bytes. A 4-byte handle
            // makes a 13-byte body, and a null handle throws.
            m.WriteUInt32(1 + 4 + 4 + this.handle.Length);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            m.WriteString(this.handle);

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
            // The handle is formatted for display because it is raw bytes that may not be
            // printable text.
            buffer.Append(Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHexString(handle));
            return buffer.ToString();
        }

    }
}
