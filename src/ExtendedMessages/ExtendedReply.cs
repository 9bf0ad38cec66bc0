using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SftpPlumbing;

namespace ExtendedMessages
{
    /// <summary>
    /// Reply to an extended request. Parsing reads only the id and keeps the reader, so the caller
    /// must read the rest of the payload from it.
    /// </summary>
    class ExtendedReply : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
    {
        private SSHDataReader reader;

        internal override string Name
        {
            get { return "SSH_FXP_EXTENDED_REPLY"; }
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal SSHDataReader GetReader()
        {
            return reader;
        }

        /// <summary>
        /// Creates the message.
        /// </summary>
        /// <param name="ID">The ID.</param>
        public ExtendedReply(int ID)
            : base(SSH2_FXP.SSH_FXP_EXTENDED_REPLY) { addRequestId(ID); }

        /// <summary>
        /// Creates the SSH_FXP_EXTENDED_REPLY message from the received data.
        /// </summary>
        /// <param name="len">The message length, excluding the length (uint32) field.</param>
        /// <param name="reader">The SSH data reader.</param>
        public ExtendedReply(SSHDataReader reader, int len)
            : base(SSH2_FXP.SSH_FXP_EXTENDED_REPLY, len)
        {
            addRequestId(reader.ReadInt32());
            // The reader is kept positioned just after the id, and the rest of the message is left
            // unread for the caller.
            this.reader = reader;
        }
    }
}
