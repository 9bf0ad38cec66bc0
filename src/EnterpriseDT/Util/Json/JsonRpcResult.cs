/*
 * Success response storing its value under "result"; constructors without an id use 0, and the
 * parameterless one stores null.
 */
namespace EnterpriseDT.Util.Json
{
	public class JsonRpcResult : JsonRpcResponse
	{
		public object Result
		{
			get
			{
				return response["result"];
			}
			set
			{
				response["result"] = value;
			}
		}

		public JsonRpcResult(int id, object value) : base(id)
		{
			Result = value;
		}

		public JsonRpcResult(object value) : this(0, value)
		{
		}

		public JsonRpcResult() : this(0, null)
		{
		}
	}
}
