using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Net.Web.Responses;

namespace Net.Web.Requests
{
	/// <summary>
	/// GetResponse returns the response interface rather than a concrete type.
	/// </summary>
	internal interface HttpRequestBase
	{
		string GetRequestPath();
		void SetAddress(string p0);
		void SetFileSize(long p0);
		void SetTimeout(int p0);
		HttpResponseBase GetResponse();
		Stream GetStream();
		void AddRange(int p0);
		void SetHttpMethod(string p0);
	}
}
