namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// <c>FTPLogInEventArgs</c> contains the details of the user name and
	/// password being used to log in to an FTP server.
	/// </summary>
	public class FTPLogInEventArgs : FTPEventArgs
	{
		private string username;
		private string password;
		private bool hasLoggedIn;
		
		/// <summary>
		/// All three values are fixed here and the class has no setters, so every handler sees
		/// exactly what was reported.
		/// </summary>
		internal FTPLogInEventArgs(string userName, string password, bool hasLoggedIn) 
		{
			this.username = userName;
			this.password = password;
			this.hasLoggedIn = hasLoggedIn;
		}
		
		///<summary>User name for this FTP connection.</summary>
		public string UserName 
		{
			get
			{
				return username;
			}
		}
		
		///<summary>Password for this FTP connection.</summary>
		public string Password
		{
			get
			{
				return password;
			}
		}
		
		/// <summary>
		/// True if this connection has been logged in.
		/// </summary>
		public bool HasLoggedIn
		{
			get
			{
				return hasLoggedIn;
			}
		}
	}
}
