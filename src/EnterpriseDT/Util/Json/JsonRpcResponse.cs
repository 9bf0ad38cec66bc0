/*
 * Base for JSON-RPC responses held as a JSON object keyed by "id", which subclasses extend and
 * ToString serializes.
 */
namespace EnterpriseDT.Util.Json
{
    public abstract class JsonRpcResponse
	{
		protected JsonObject response;

		public int ID
		{
			get
			{
				return (int)response["id"];
			}
			set
			{
				response["id"] = value;
			}
		}

		protected JsonRpcResponse(int id)
		{
			response = new JsonObject();
			response["id"] = id;
		}

		public override string ToString()
		{
			return JsonSerializer.SerializeObject(response);
		}
	}
}
