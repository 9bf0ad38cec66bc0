#region Using namespaces


#endregion

namespace EnterpriseDT.Net.ObroVo
{
	/// <summary>
	/// Provides access to the details of a server installation.
	/// </summary>
	public class ServerDetails
	{
		/// <summary>
		/// Plain backing fields; every property is a straight read/write with no validation.
		/// </summary>
		private string m_serverAddress;
		private string m_userName;
		/// <summary>
		/// The password is kept as a plain string for the lifetime of this object.
		/// </summary>
		private string m_password;

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="serverAddress">address of the ObroVo server</param>
		/// <param name="userName">username to license host</param>
		/// <param name="password">password to licence host</param>
		public ServerDetails(string serverAddress, string userName, string password)
		{
			// Values are stored as given; no null or format check is made, so an empty address or
			// blank credentials pass through unchanged.
			ServerAddress = serverAddress;
			UserName = userName;
			Password = password;
		}

		/// <summary>
		/// Get/set the ObroVo server address.
		/// </summary>
		public string ServerAddress
		{
			get { return m_serverAddress; }
			set { m_serverAddress = value; }
		}

		/// <summary>
		/// Get/set the ObroVo server license username.
		/// </summary>
		public string UserName
		{
			get { return m_userName; }
			set { m_userName = value; }
		}

		/// <summary>
		/// Get/set the ObroVo server license password.
		/// </summary>
		public string Password
		{
			get { return m_password; }
			set { m_password = value; }
		}
	}
}
