/*
 * Builds an extended site request whose name is site plus the extension domain and which carries a
 * single argument string. Encode writes the name and the arguments as two prefixed UTF-8 strings.
 */
using System;
using System.Text;

namespace Sftp.ExtendedAdmin
{
	/// <summary>
	/// SFTP SSH_FXP_EXTENDED extended operation request
	/// </summary>
	internal class SiteRequest : Sftp.Extended.OutgoingPacket
	{
		internal static string DefaultUserName;
		private string arguments; // arguments of the request

		[System.Runtime.CompilerServices.SpecialName]
        internal string GetArguments()
		{
			return arguments;
		}

		internal override byte[] Encode()
		{
            SshWire.PacketWriter wtr = new SshWire.PacketWriter();
            byte[] nameBytes = Encoding.UTF8.GetBytes(GetRequestName());
            byte[] argBytes = Encoding.UTF8.GetBytes(arguments);

			// The length counts type, id and both prefixed strings, using UTF-8 byte counts; a
			// 14-byte name and a 3-byte argument give 9+14+4+3 = 30.
			wtr.WriteUInt32(9 + nameBytes.Length + 4 + argBytes.Length);	// length
			wtr.WriteByte(Type);				// type
			wtr.WriteUInt32(getRequestId());				// msg id
			wtr.WriteString(nameBytes); // request
			wtr.WriteString(argBytes); // args
			
			return wtr.ToByteArray();
		}
		
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("args=").Append(arguments);
			return sb.ToString();
		}

		/// <summary>
		/// The request name is fixed here from ExtensionDomain, so later changes to that field do
		/// not affect this instance.
		/// </summary>
		public SiteRequest(int id, string arguments) : base(id, "site" + ExtensionDomain)
		{
			this.arguments = arguments;
		}

        static SiteRequest()
		{
			DefaultUserName = "admin";
		}
	}
}
