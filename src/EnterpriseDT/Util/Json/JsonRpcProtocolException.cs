namespace EnterpriseDT.Util.Json
{
	/// <summary>
	/// A JSON-RPC reply that is not shaped as the protocol requires.
	/// </summary>
	public class JsonRpcProtocolException : JsonRpcException
	{
		private string json;

		public JsonRpcProtocolException(string message, string json) : base(message)
		{
			this.json = json;
		}

		/// <summary>
		/// The reply text.
		/// </summary>
		public string Json
		{
			get { return json; }
		}
	}
}
