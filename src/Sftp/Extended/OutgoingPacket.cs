/*
 * Base for extended requests: stores the request id and a request name, and reports its message
 * name as SSH_FXP_EXTENDED. The subclasses shown supply the encoding and build names ending in
 * ExtensionDomain.
 */
using System;
using System.Text;

namespace Sftp.Extended
{
	/// <summary>
	/// SFTP SSH_FXP_EXTENDED request
	/// </summary>
	internal class OutgoingPacket : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		internal static string ExtensionDomain;
		private string requestName;
		internal override string Name
		{
			get
			{
				return "SSH_FXP_EXTENDED";
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
        internal string GetRequestName()
		{
			return requestName;
		}

		public OutgoingPacket(int msgId, string request) : base(SSH_FXP_EXTENDED)
		{
			addRequestId(msgId);
			requestName = request;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("extendedRequest=").Append(requestName);
			return sb.ToString();
		}

		static OutgoingPacket()
		{
			// Set when the type is first used, before any subclass name can be built from it.
			ExtensionDomain = "@enterprisedt.com";
		}
	}
}
