/*
 * Builds proxy request headers: sets the header's opening line and adds Basic proxy credentials
 * from "username:password", encoded by the base class's Base64Encode.
 */
namespace EnterpriseDT.Net.Proxy.Http
{
	public class HttpRequest : HttpHeader
	{
		public void SetHeaderBegin(string begin)
		{
			this.begin = begin;
		}

		public void SetBasicAuthentication(string username, string password)
		{
			string text = username + ":" + password;
			SetHeaderField("Proxy-Authorization", "Basic " + base.Base64Encode(text));
		}
	}
}
