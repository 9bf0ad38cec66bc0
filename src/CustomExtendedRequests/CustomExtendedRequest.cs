/*
 * Builds an outgoing message holding one extension string and serializes it as length, type byte,
 * request ID and a length-prefixed UTF-8 string.
 */
using System.Text;
using ExtendedMessages;
using SshWire;
using SftpPlumbing;

namespace CustomExtendedRequests
{
    class CustomExtendedRequest : ExtendedReply
    {
        private string extension;

        [System.Runtime.CompilerServices.SpecialName]
        internal string GetPayload()
        {
            return extension;
        }

        /// <summary>
        /// Creates the message.
        /// </summary>
        /// <param name="ID">The ID.</param>
        /// <param name="extension">The extension.</param>
        public CustomExtendedRequest(int ID, string extension)
            : base(SSH2_FXP.SSH_FXP_EXTENDED)
        {
            addRequestId(ID);
            this.extension = extension;
        }

        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            byte[] extension = Encoding.UTF8.GetBytes(this.extension);
            // Counts the type byte, the request ID, the string's four-byte length field and its
            // UTF-8 bytes, not characters: "abc" gives 1 + 4 + 4 + 3 = 12.
            m.WriteUInt32(1 + 4 + 4 + extension.Length);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            m.WriteString(extension);
            return m.ToByteArray();
        }
    }
}
