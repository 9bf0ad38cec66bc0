using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// This class contains the event arguments passed when a connection has been established or closed.
	/// </summary>
	public class FTPConnectionEventArgs: FTPEventArgs {
		private string serverAddress;
		private int serverPort;
		private bool connected;
		/// <summary>
		/// Stored exactly as passed to the constructor, so it can be null; handlers should check
		/// before using it.
		/// </summary>
		private Exception exception;
		
		/// <summary>
		/// Internal, so only this assembly raises these arguments, and all four values are fixed
		/// once constructed.
		/// </summary>
		internal FTPConnectionEventArgs(string serverAddress, int serverPort, bool connected, Exception exception) 
		{
			this.serverAddress = serverAddress;
			this.serverPort = serverPort;
			this.connected = connected;
			this.exception = exception;
		}		
	
		/// <summary>
		/// Gets the server address currently being connected/connected to. Do 
		/// not include the protocol in the server address.
		/// </summary>
		public string ServerAddress
		{
			get
			{
				return serverAddress;
			}
		}

		/// <summary>
		/// The port currently being connected/connected to.
		/// </summary>
		public int ServerPort 
		{
			get
			{
				return serverPort;
			}
		}

		/// <summary>
		/// True if this connection has been established.
		/// </summary>
		public bool IsConnected 
		{
			get
			{
				return connected;
			}
		}

		/// <summary>
		/// If the connection was unsuccessful due to a problem with the server/network, the exception that 
		/// was thrown is available in this property.
		/// </summary>
		public Exception Exception 
		{
			get 
			{
				return exception;
			}
		}
	}
}
