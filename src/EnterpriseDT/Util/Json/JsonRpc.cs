/*
 * Turns a JSON-RPC response string into its result value, or throws: a remote exception when the
 * reply carries an error, a protocol exception when it is malformed.
 */
namespace EnterpriseDT.Util.Json
{
	public class JsonRpc
	{
		public const string METHOD = "method";

		public const string ID = "id";

		public const string PARAMS = "params";

		public const string VERSION = "version";

		public const string JSONRPC = "jsonrpc";

		public const string RESULT = "result";

		public const string ERROR = "error";

		public const string ERROR_CODE = "code";

		public const string ERROR_MESSAGE = "message";

		public const string ERROR_DATA = "data";

		public const string VERSION_NUMBER = "2.0";

		public static object Unmarshall(string json)
		{
			object obj = JsonSerializer.DeserializeObject(json, true);
			if (!(obj is JsonObject))
			{
				throw new JsonRpcProtocolException("Invalid JSON-RPC response - not object", json);
			}
			JsonObject jsonObject = (JsonObject)obj;
			// A "result" key wins even if "error" is also present, and a null result comes back as
			// null.
			if (jsonObject.ContainsKey("result"))
			{
				return jsonObject["result"];
			}
			if (jsonObject.ContainsKey("error"))
			{
				JsonObject error = (JsonObject)jsonObject["error"];
				if (!error.ContainsKey("message") || !(error["message"] is string))
				{
					throw new JsonRpcProtocolException("Invalid JSON-RPC response - no error-message", json);
				}
				object rawCode = error.ContainsKey("code") ? error["code"] : null;
				// Only a long code is used; it is cast to int, so values beyond int range wrap,
				// and a missing or other-typed code gives -1.
				int code = rawCode is long ? ((int)(long)rawCode) : (-1);
				throw new JsonRpcRemoteException((string)error["message"], code);
			}
			throw new JsonRpcProtocolException("Invalid JSON-RPC response - no result or error", json);
		}
	}
}
