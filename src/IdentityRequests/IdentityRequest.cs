/*
 * Sends a SoftwareIdentity as an outgoing packet, handing serialization to
 * SoftwareIdentity.ToByteArray with the request name as a leading string before the five identity
 * fields.
 */
using EnterpriseDT.Net.Ftp.Ssh;
using Sftp.Extended;

namespace IdentityRequests
{
    /// <summary>
    /// Sends the software identity, placing IdentityName style prefix text from GetRequestName ahead
    /// of the identity fields.
    /// </summary>
    class IdentityRequest : OutgoingPacket
    {
        internal static string IdentityName = "identity";
        public static string EditionErrorCode = "EDITION_ERROR";
        public static string ApiVersionErrorCode = "API_VERSION_ERROR";
        public static string ClientTypeErrorCode = "CLIENT_TYPE_ERROR";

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
        /// The request name given to the base is IdentityName followed by ExtensionDomain.
        /// </summary>
        public IdentityRequest(int id, SoftwareIdentity identity) : base(id, IdentityName + ExtensionDomain)
        {
            SetIdentity(identity);
        }

        internal override byte[] ToBytes()
        {
            // The length prefix totals 1 + 4, then 4 plus the UTF-8 byte count for each string; a
            // null identity or a null field throws here.
            return GetIdentity().ToByteArray(GetRequestName(), Type, getRequestId());
        }

        public override string ToString()
        {
            return GetIdentity().ToString();
        }
    }
}
