/*
 * Sends a SoftwareIdentity in a message whose body is just the five identity strings after the
 * type byte and request ID.
 */
using ExtendedMessages;
using SftpPlumbing;
using EnterpriseDT.Net.Ftp.Ssh;

namespace SoftwareIdentityRequests
{
    class SoftwareIdentityRequest : ExtendedReply
    {
        /// <summary>
        /// Must be set before ToBytes, which dereferences it.
        /// </summary>
        private SoftwareIdentity identity;

        [System.Runtime.CompilerServices.SpecialName]
        internal SoftwareIdentity GetIdentity()
        {
            return identity;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SetIdentity(SoftwareIdentity value)
        {
            identity = value;
        }

        /// <summary>
        /// Creates the message.
        /// </summary>
        /// <param name="ID">The message ID.</param>
        /// <param name="identity">The software identity to send.</param>
        public SoftwareIdentityRequest(int ID, SoftwareIdentity identity)
            : base(SSH2_FXP.SSH_FXP_EXTENDED_REPLY)
        {
            addRequestId(ID);
            SetIdentity(identity);
        }


        internal override byte[] ToBytes()
        {
            // A null prefix makes ToByteArray skip the name section; with five one-byte fields the
            // length prefix is 1 + 4 + 5 × 5 = 30.
            return GetIdentity().ToByteArray(null, Type, getRequestId());
        }
    }
}
