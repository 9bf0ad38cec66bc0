using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using HexConversion;
using SftpPlumbing;
using SFTPMessage = EnterpriseDT.Net.Ftp.Ssh.SFTPMessage;

namespace HandleMessages
{
    /// <summary>
    /// Class representing the SSH_FXP_HANDLE message.
    /// </summary>
    class HandleReply : SFTPMessage
    {
        /// <summary>
        /// A handle returned by the server. It is passed back unchanged in later requests such as
        /// Fstat and Fsetstat.
        /// </summary>
        private byte[] handle;

        internal override string Name
        {
            get { return "SSH_FXP_HANDLE"; }
        }

        /// <summary>
        /// Gets the file handle.
        /// </summary>
        /// <value>The file handle.</value>
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetHandle()
        {
            return handle;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="T:HandleReply"/> class.
        /// </summary>
        /// <param name="reader">The SSH data reader.</param>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        public HandleReply(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_HANDLE, len)
        {
            addRequestId(reader.ReadInt32());
            // The handle bytes are copied through as they are, with no decoding.
            handle = reader.ReadString();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:HandleReply"/> class.
        /// </summary>
        /// <param name="ID">The ID.</param>
        /// <param name="handle">The handle.</param>
        public HandleReply(int ID, byte[] handle)
            : base(SSH2_FXP.SSH_FXP_HANDLE)
        {
            addRequestId(ID);
            this.handle = handle;
        }

        /// <summary>
        /// Returns the byte[] array representation of this message, i.e. the data to send,
        /// excluding the length field.
        /// </summary>
        /// <remarks>Extending classes should implement this in derived methods.</remarks>
        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            // Length is type (1) + id (4) + handle (4 + n). A 4-byte handle gives 13.
            m.WriteUInt32(1 + 4 + 4 + this.handle.Length);
            m.WriteByte(SSH2_FXP.SSH_FXP_HANDLE);
            m.WriteUInt32(getRequestId());
            m.WriteString(this.handle);

            return m.ToByteArray();
        }

        /// <summary>
        /// Converts the <see cref="T:HandleReply"/> instance to a human-readable string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder(base.ToString());
            buffer.Append(Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHexString(handle));
            return buffer.ToString();
        }
    }
}
