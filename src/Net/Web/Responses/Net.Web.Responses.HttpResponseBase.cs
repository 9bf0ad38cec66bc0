/*
 * Response abstraction that exposes the status code and text, cookies, last-modified time, content
 * length and a body stream, with Close to end it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Net.Web.Responses
{
	internal interface HttpResponseBase
	{
		HttpStatusCode GetStatusCode();
		string GetStatusDescription();
		CookieCollection Cookies { get; }
		DateTime GetLastModified();
		long GetContentLength();
		Stream GetStream();
		void Close();
	}
}
