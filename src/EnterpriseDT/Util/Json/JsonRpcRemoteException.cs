namespace EnterpriseDT.Util.Json
{
	/// <summary>
	/// The "error" member of a JSON-RPC reply: the server's message and error code.
	/// </summary>
	public class JsonRpcRemoteException : JsonRpcException
	{
		private int code;

		public JsonRpcRemoteException(string message, int code) : base(message)
		{
			this.code = code;
		}

		/// <summary>
		/// The server's error code; -1 when the reply carried none.
		/// </summary>
		public int Code
		{
			get { return code; }
		}
	}
}
