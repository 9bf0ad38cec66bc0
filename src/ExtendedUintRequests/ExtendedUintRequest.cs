/*
 * Builds an outgoing message that carries one unsigned 32-bit value and serializes it into a
 * fixed-size packet.
 */
using ExtendedMessages;
using SshWire;
using SftpPlumbing;

namespace ExtendedUintRequests
{
    class ExtendedUintRequest : ExtendedReply
    {
        private uint value;

        [System.Runtime.CompilerServices.SpecialName]
        internal uint GetValue()
        {
            return value;
        }

        /// <summary>
        /// Creates the message.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="value">The value to send.</param>
        public ExtendedUintRequest(int ID, uint value)
            : base(SSH2_FXP.SSH_FXP_EXTENDED_REPLY)
        {
            addRequestId(ID);
            this.value = value;
        }

        internal override byte[] ToBytes()
        {
            PacketWriter m = new PacketWriter();
            // Always 9: one type byte, the four-byte request ID and the four-byte value, whatever
            // the value is.
            m.WriteUInt32(1 + 4 + 4);
            m.WriteByte(Type);
            m.WriteUInt32(getRequestId());
            // Written bare, with no length field of its own, unlike the string payloads of the
            // other messages.
            m.WriteUInt32(this.value);
            return m.ToByteArray();
        }
    }
}
