using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;
using SftpPlumbing;
using SFTPMessage = EnterpriseDT.Net.Ftp.Ssh.SFTPMessage;

namespace InitMessages
{
    /// <summary>
    /// Class implementing the SSH2_FXP_INIT message by which the client initializes the
    /// SFTP subsystem.
    /// </summary>
    class InitRequest : SFTPMessage
    {
        /// <summary>
        /// The requested protocol version. The init message carries no request id.
        /// </summary>
        private int version;
        
        internal override string Name
        {
            get { return "SSH_FXP_INIT"; }
        }
        internal int Version
        {
            get { return version; }
        }

        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            // Fixed length of 5: the type byte plus the 4-byte version, with no id field.
            m.WriteUInt32(5);
            // The type is written as the literal 1 rather than read from the message, so changing
            // the message type here has no effect.
            m.WriteByte(1);
            m.WriteUInt32(this.version);
            return m.ToByteArray();
        }

        /// <summary>
        /// Creates a new <see cref="T:InitRequest"/> instance.
        /// </summary>
        /// <param name="version">The requested SFTP version.</param>
        public InitRequest(int version)
            : base(SSH2_FXP.SSH_FXP_INIT)
        {
            this.version = version;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:InitRequest"/> class.
        /// </summary>
        /// <param name="reader">The SSH data reader.</param>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        internal InitRequest(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_INIT, len)
        {
            // Reads the version straight away, because init has no id to read first.
            this.version = reader.ReadInt32();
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
            buffer.Append(Environment.NewLine).Append("version=").Append(version);
            return buffer.ToString();
        }
    }
}
