/*
 * Base exception for JSON-RPC failures, carrying only a message.
 */
using System;

namespace EnterpriseDT.Util.Json
{
	public class JsonRpcException : Exception
	{
		public JsonRpcException(string message) : base(message)
		{
		}
	}
}
