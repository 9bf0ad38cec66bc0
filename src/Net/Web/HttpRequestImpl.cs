/*
 * Wraps HttpWebRequest and HttpWebResponse behind the HttpRequestBase and HttpResponseBase shapes.
 * The constructor sets everything up front: method, timeouts, credentials, cookies and proxy, and
 * for a POST with parameters it writes the form-encoded body right away. GetResponse sends the
 * request and wraps the result in HttpResponseAdapter, whose members read straight through to the
 * HttpWebResponse until Close releases it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Net.Proxy;
using Net.Web.Responses;

namespace Net.Web.Requests
{
    /// <summary>An HTTP request over HttpWebRequest.</summary>
    internal class HttpRequestImpl : HttpRequestBase
    {
        private HttpWebRequest request;

        internal HttpRequestImpl(string url, HttpMethod httpMethod, FTPTransferType transferType, NameValueCollection parameters,
            int timeout, string userAgent, string userName, string password, CookieCollection cookies, ProxySettings proxySettings,
            System.Net.Security.RemoteCertificateValidationCallback serverCertificateCallback)
        {
            request = (HttpWebRequest)WebRequest.Create(url);
            request.ServerCertificateValidationCallback = serverCertificateCallback;
            request.Method = httpMethod.ToString();
            // A timeout of 0 or less keeps HttpWebRequest's defaults; a positive value, in
            // milliseconds, sets both the whole-request timeout and the per-read/write timeout.
            if (timeout > 0)
            {
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
            }
            request.UserAgent = userAgent;
            if (userName != null)
                request.Credentials = new NetworkCredential(userName, password);
            // A container is created even without cookies to send, so cookies set by the server
            // are collected and reach the adapter's Cookies; given cookies are scoped to the
            // request's own URI.
            request.CookieContainer = new CookieContainer();
            if (cookies != null)
                request.CookieContainer.Add(request.RequestUri, cookies);
            // Only an HttpConnect proxy is used; any other type, or none, sets Proxy to null so no
            // system default proxy applies.
            if (proxySettings != null && proxySettings.ProxyType == ProxyType.HttpConnect)
            {
                WebProxy proxy = new WebProxy(proxySettings.ProxyAddress, proxySettings.ProxyPort);
                if (proxySettings.UserName != null)
                    proxy.Credentials = new NetworkCredential(proxySettings.UserName, proxySettings.Password);
                request.Proxy = proxy;
            }
            else
                request.Proxy = null;
            // The parameters become a query string encoded as UTF-8, and ContentLength is set to
            // its byte count before the request stream is opened; disposing the stream ends the
            // body.
            if (httpMethod == HttpMethod.POST && parameters != null && parameters.Count > 0)
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(EnterpriseDT.Net.Ftp.Http.HttpClient.BuildQueryString(parameters));
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
        }

        public string GetRequestPath() { return request.RequestUri.AbsolutePath; }

        public void SetAddress(string address) { throw new NotSupportedException("The address of a request can't be changed"); }

        public void SetFileSize(long size) { request.ContentLength = size; }

        public void SetTimeout(int timeout) { request.Timeout = timeout; }

        /// <summary>
        /// Asks the server for the bytes from offset to the end of the resource.
        /// </summary>
        public void AddRange(int offset) { request.AddRange(offset); }

        public void SetHttpMethod(string method) { request.Method = method; }

        /// <summary>
        /// HttpWebRequest.GetResponse throws WebException for error statuses, so only successful
        /// responses reach the adapter.
        /// </summary>
        public HttpResponseBase GetResponse() { return new HttpResponseAdapter((HttpWebResponse)request.GetResponse()); }

        public Stream GetStream() { return request.GetRequestStream(); }
    }
}

namespace Net.Web.Responses
{
    /// <summary>An HTTP response over HttpWebResponse.</summary>
    internal class HttpResponseAdapter : HttpResponseBase
    {
        private HttpWebResponse response;

        internal HttpResponseAdapter(HttpWebResponse response)
        {
            this.response = response;
        }

        public HttpStatusCode GetStatusCode() { return response.StatusCode; }

        public string GetStatusDescription() { return response.StatusDescription; }

        public CookieCollection Cookies { get { return response.Cookies; } }

        public DateTime GetLastModified() { return response.LastModified; }

        /// <summary>
        /// HttpWebResponse gives -1 when the server sent no Content-Length header.
        /// </summary>
        public long GetContentLength() { return response.ContentLength; }

        public Stream GetStream() { return response.GetResponseStream(); }

        public void Close() { response.Close(); }
    }
}
