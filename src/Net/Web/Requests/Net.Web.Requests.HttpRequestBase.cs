/*
 * Request abstraction that is configured through setters for address, file size, timeout, range
 * offset and HTTP method, and then read through GetResponse or GetStream.
 */
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Net.Web.Responses;

namespace Net.Web.Requests
{
	internal interface HttpRequestBase
	{
		string GetRequestPath();
		void SetAddress(string address);
		void SetFileSize(long size);
		void SetTimeout(int timeout);
		HttpResponseBase GetResponse();
		Stream GetStream();
		void AddRange(int offset);
		void SetHttpMethod(string method);
	}
}
