using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using ClientAdapters;
using Net.Web.Requests;
using Net.Web.Responses;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// Summary description for HttpClient.
	/// </summary>
	public class HttpClient : IExFileTransferClient
	{
		private static readonly Logger log = Logger.GetLogger("HTTPClient");

		private int port = 80;
		private string host;
		private string userName;
		private string passwd;
		private string userAgent = "edtFTPnet/PRO";
		private int timeout = 120000;

		public HttpClient()
		{
			subdirDirListHelper = new ClientRecursiveOperations(this);
		}

		public bool CloseStreamsAfterTransfer
		{
			get
			{ return this.closeStreams; }
			set
			{ this.closeStreams = value; }
		}
		protected long monitorInterval = 4096;
		public NameValueCollection HttpParameters
		{
			get
			{
				return this.httpParameters;
			}
		}
		public HttpMethod HttpMethod
		{
			get { return this.httpMethod; }
			set { this.httpMethod = value; }
		}
		public int ControlPort
		{
			get { return this.port; }
			set { this.port = value; }
		}
		public Encoding DataEncoding
		{
			get { return this.dataEncoding; }
			set { this.dataEncoding = value; }
		}
		public bool ShowHiddenFiles
		{
			get { return false; }
			set { throw new NotSupportedException("This operation is not currently supported."); }
		}
		public string[] WelcomeMessage
		{
			get { return null; }
		}
		public virtual long LastBytesTransferred
		{
			get 
			{
				return this.lastBytesTransferred;
			}
		}
		public string LastFileTransferred
		{
			get 
			{
				return this.lastFileTransferred;
			}
		}
		public bool DeleteOnFailure
		{
			get { return this.deleteOnFailure; }
			set { this.deleteOnFailure = value; }
		}
		public bool IsConnected
		{
			get { return this.connected; }
		}
		public virtual string RemoteHost
		{
			get { return this.host; }
			set { this.host = value; }
		}
		public virtual string UserAgent
		{
			get { return this.userAgent; }
			set { this.userAgent = value; }
		}
		public virtual string UserName
		{
			get { return this.userName; }
			set { this.userName = value; }
		}
		public virtual string Password
		{
			get { return this.passwd; }
			set { this.passwd = value; }
		}
		public virtual CookieCollection Cookies
		{
			get { return this.cookies; }
		}
		public virtual int Timeout
		{
			get { return this.timeout; }
			set { this.timeout = value; }
		}
		public bool IsResuming
		{
			get { return this.isResuming; }
		}
		protected bool transferNotifyListings = false;
		protected bool currentlyListing = false;
		private int tBufferSize = 32700;
		protected bool connected = false;
		private bool isResuming, deleteOnFailure = true;
		private long resumeMarker;
		private bool userCancel;
		protected long lastBytesTransferred;
		protected string lastFileTransferred;
		protected string currentDirectory = "/";
		private Encoding dataEncoding= Encoding.GetEncoding(1252);
		private CookieCollection cookies;
		private HttpMethod httpMethod = HttpMethod.GET;
		private NameValueCollection httpParameters = new NameValueCollection();
		private bool closeStreams = true;
		private Regex linkRegex = new Regex("<a.*?href=[\"'](?<url>.*?)[\"'].*?>(?<name>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private SecureFTPServerValidationType validationType = SecureFTPServerValidationType.Automatic;
		private ProxySettings proxySettings = new ProxySettings();
		/// <summary>
		/// Gets or sets the proxy settings to be used on connect.
		/// </summary>
		public EnterpriseDT.Net.Proxy.ProxySettings ProxySettings
		{
			get
			{
				return this.proxySettings;
			}
			set
			{
				this.proxySettings = value;
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IExFileTransferClient"/>
		/// </summary>
		public SecureFTPServerValidationType ServerValidation
		{
			get { return this.validationType; }
			set
			{
				this.validationType = value;
				switch (value)
				{
					case SecureFTPServerValidationType.None:
					case SecureFTPServerValidationType.Callback:
						if (certHandler == null)
							certHandler = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificateCB);
						serverCertificateCallback = certHandler;
						break;
					case SecureFTPServerValidationType.Automatic:
					case SecureFTPServerValidationType.AutomaticNoNameCheck:
						serverCertificateCallback = null;
						break;
					default:
						serverCertificateCallback = null;
						break;
				}
			}
		}
		protected BandwidthThrottler throttler;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IExFileTransferClient"/>
		/// </summary>
		public int TransferBufferSize
		{
			get
			{
				return tBufferSize;
			}
			set
			{
				if (value <= 0)
					throw new ArgumentException("TransferBufferSize must be greater than 0.");
				else
					tBufferSize = value;
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IExFileTransferClient"/>
		/// </summary>
		public long TransferNotifyInterval
		{
			get
			{
				return monitorInterval;
			}
			set
			{
				monitorInterval = value;
			}
		}
		/// <summary>
		/// Gets or sets whether transfer notifications should take place on
		/// directory list transfers. Default is <code>false</code>
		/// </summary>
		public bool TransferNotifyListings
		{
			get
			{
				return transferNotifyListings;
			}
			set
			{
				transferNotifyListings = value;
			}
		}
		protected FTPTransferType transferType = FTPTransferType.BINARY;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public FTPTransferType TransferType
		{
			get
			{
				return transferType;
			}
			set
			{
				transferType = value;
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IExFileTransferClient"/>
		/// </summary>
		public int MaxTransferRate
		{
			get
			{
				if (throttler != null)
					return throttler.Threshold;
				else
					return -1;
			}
			set
			{
				if (value <= 0)
				{
					throttler = null;
					log.Debug("No limit now set on transfers");
				}
				else
				{
					log.Debug("Setting transfer limit of {0} bytes/sec", value);
					if (throttler == null)
						throttler = new BandwidthThrottler(value);
					else
						throttler.Threshold = value;
				}
			}
		}
		protected internal SocksContext socks;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public virtual event TransferHandler TransferStartedEx;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public virtual event TransferHandler TransferCompleteEx;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public virtual event BytesTransferredHandler BytesTransferred;
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.Http.HttpClient"/>
		/// </summary>
		public virtual event ParseHtmlLinkHandler ParseHtmlLink;
		/// <summary>
		/// Called when a transfer starts
		/// </summary>
		/// <param name="e">Describes the transfer</param>
		protected virtual void OnTransferStartedEx(TransferEventArgs e)
		{
            TransferHandler h = TransferStartedEx;
            if (h != null)
                h(this, e);
		}
		/// <summary>
		/// Called after a transfer completes
		/// </summary>
		/// <param name="e">Describes the transfer</param>
		protected virtual void OnTransferCompleteEx(TransferEventArgs e)
		{
            TransferHandler h = TransferCompleteEx;
            if (h != null)
                h(this, e);
		}
		/// <summary>
		/// Called to notify progress during a transfer
		/// </summary>
		/// <param name="e">Describes the transfer</param>
		protected virtual void OnBytesTransferred(BytesTransferredEventArgs e)
		{
            BytesTransferredHandler h = BytesTransferred;
            if (h != null)
                h(this, e);
		}

		private bool fDetectTransferMode = true;
		public bool DetectTransferMode
		{
			get { return this.fDetectTransferMode; }
			set { this.fDetectTransferMode = value; }
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public uint GetLocalCRC(string path, long offset = 0L, int length = -1)
		{
			CRC32 crc = new CRC32();
			return crc.CalculateCRC(path, offset, length);
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public uint GetRemoteCRC(string path, long offset = 0L, int length = -1)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public virtual void Connect()
		{
			// no cookies on connect
			cookies = null; 
			connected = true;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public bool TestConnection()
		{
			return connected;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public void Quit()
		{
			connected = false;
			cookies = null;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public void QuitImmediately()
		{
			connected = false;
			cookies = null;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="destStream"></param>
		/// <param name="remoteFile"></param>
		public void Get(Stream destStream, string remoteFile)
		{
			log.Debug("Get(stream, " + remoteFile + ")");

			HttpRequestBase httpRequest = CreateRequest(remoteFile);

			lastFileTransferred = httpRequest.GetRequestPath();

			if (TransferStartedEx != null)
			{
				TransferEventArgs e = 
					new TransferEventArgs(destStream, remoteFile,
					TransferDirection.DOWNLOAD, transferType);
				TransferStartedEx(this, e);
			}
			
			ResetControlVars();
			try
			{
				if (transferType == FTPTransferType.ASCII)
					GetASCII(destStream, remoteFile, httpRequest);
				else
					GetBinary(destStream, remoteFile, httpRequest);

			}
			catch (SystemException e)
			{
				log.Error("SystemException in Get(Stream,string)", e);
				throw;
			}

			if (TransferCompleteEx != null)
			{
				TransferCompleteEx(this,
					new TransferEventArgs(destStream, remoteFile,
					TransferDirection.DOWNLOAD, transferType));
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="localPath"></param>
		/// <param name="remoteFile"></param>
		public virtual void Get(string localPath, string remoteFile)
		{
			log.Debug("Get(" + localPath + ", " + remoteFile + ")");

			HttpRequestBase httpRequest = CreateRequest(localPath, remoteFile);
			lastFileTransferred = httpRequest.GetRequestPath();

			if (localPath != null && Directory.Exists(localPath))
			{
				localPath = Path.Combine(localPath, remoteFile);
				log.Debug("Setting local path to " + localPath);
			}

			if (TransferStartedEx != null)
			{
				// Allow the local file path to be modified
				TransferEventArgs e = 
					new TransferEventArgs(localPath, remoteFile,
							TransferDirection.DOWNLOAD, transferType);
				TransferStartedEx(this, e);
				localPath = e.LocalFilePath;
			}

			ResetControlVars();

			try
			{
				if (transferType == FTPTransferType.ASCII)
					GetASCII(localPath, remoteFile, httpRequest);
				else //BINARY
					GetBinary(localPath, remoteFile, httpRequest);
			}
			catch (IOException e)
			{
				log.Error("SystemException in Get(string,string)", e);
				throw;
			}
			
			if (TransferCompleteEx != null)
			{
				TransferCompleteEx(this,
					new TransferEventArgs(localPath, remoteFile,
										  TransferDirection.DOWNLOAD, transferType));
			}
		}
		/// <summary>
		/// Resets internal control variables
		/// </summary>
		private void ResetControlVars()
		{
			userCancel = false; 
			resumeMarker = 0;
		}
		/// <summary>
		/// Resets internal control vars
		/// </summary>
		private void ResetDataSocket()
		{
			ResetControlVars();
		}
		/// <summary>
		/// Creates the HttpRequest for the GET command
		/// </summary>
		/// <param name="localFile"></param>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		internal virtual HttpRequestBase CreateRequest(string localFile, string remoteFile)
		{
			return CreateRequest(remoteFile);
		}
		/// <summary>
		/// Creates the HttpRequest for the GET command
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		internal virtual HttpRequestBase CreateRequest(string remoteFile)
		{
			// Work out if already fully qualified
			string url = "";
			if (remoteFile.StartsWith("http:") || remoteFile.StartsWith("https:"))
			{
				url = remoteFile;
			}
			else
			{

				if(host.IndexOf("//") <= 0 ){
					url = "http://";
				}

				url += host;
				if (port != 80)
					url += ":" + port;
				url += Path.Combine(currentDirectory, remoteFile);
				url = url.Replace ("\\","/");
			}
			// Attach the query string if it's a GET
			if (httpMethod == HttpMethod.GET && httpParameters.Count > 0)
			{
				// We'll check for existing query string, then just add our own if querystring found.
				if (url.IndexOf('?') < 0)
					url += "?";
				else
					url += "&";

				url += BuildQueryString(httpParameters);
			}

			log.Debug("Get: URL="+url);
			

			// Create the request object.
			HttpRequestBase httpRequest = new HttpRequestImpl(url, httpMethod, transferType, 
				httpParameters, timeout, 
				userAgent, userName, passwd, cookies, proxySettings, serverCertificateCallback);

			return httpRequest;
		}
		/// <summary>
		/// Builds the query string from HTTP name/value parameters for use with GET. Parameters are separated with ampersands.
		/// </summary>
		/// <param name="nv"></param>
		/// <returns></returns>
		internal static string BuildQueryString(NameValueCollection nv)
		{
			StringBuilder sb = new StringBuilder();
			string[] allKeys = nv.AllKeys;
			for (int i = 0; i < allKeys.Length; i++)
			{
				sb.Append(allKeys[i]).Append("=").Append(nv[allKeys[i]]);
				if((i+1)<allKeys.Length)
					sb.Append("&");
			}
			return sb.ToString();
		}

		void LogResponse(HttpResponseBase response) 
		{
			if (response!=null) 
			{
				log.Debug("StatusCode="+response.GetStatusCode());
			}
			else 
			{
				log.Debug("Null response");
			}
		}

		/// <summary>
		/// Get ASCII file via data socket
		/// </summary>
		private void GetASCII(string localFile, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("GetASCII(" + localFile + ", " + remoteFile + ")");

			// ASCII gets use a StreamReader/StreamWriter so line endings are converted

			FileInfo	lfile = new FileInfo(localFile);
			StreamWriter	localWriter = null;
			
			if (lfile.Exists)
			{
				// -- Local file already exists --
				if ((lfile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					throw new FTPException(localFile + " is readonly - cannot write");
				else
				{
					localWriter = dataEncoding == null ?
									new StreamWriter(localFile) : 
									new StreamWriter(localFile, false, dataEncoding);
				}
			}
			
			SystemException thrown = null;
			lastBytesTransferred = 0L;
			lastFileTransferred = null;

			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
				
				// OK from HTTP GET (200)
				if (response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': " + response.GetStatusDescription());
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);
				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			// successful request
			// keep cookies returned for next request 
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			// copy to local file
			if (localWriter == null)
			{
				// creates local file
				localWriter = dataEncoding == null ?
					new StreamWriter(localFile) : 
					new StreamWriter(localFile, false, dataEncoding);
			}

			// Response stream that we read will be text so use StreamReader here.
			StreamReader dataReader = null;
			try
			{
				Stream dataStream = response.GetStream();

				// file input streams. Response will always be text
				dataReader = dataEncoding == null ? 
						new StreamReader(dataStream) : 
						new StreamReader(dataStream, dataEncoding);

				long bytesSinceNotify = 0L;
				string line;

				if (throttler != null)
					throttler.Reset();

				while ((line = ReadTextLine(dataReader)) != null && !userCancel)
				{
					lastBytesTransferred += line.Length + 2;
					bytesSinceNotify += (line.Length + 2);

					localWriter.WriteLine(line);
					// No transfer speed checking for directory listings
					if (!this.currentlyListing && throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);
					// Now notify...
					if (!currentlyListing || (currentlyListing && transferNotifyListings))
					{
						if (BytesTransferred != null &&
							!userCancel &&
							bytesSinceNotify >= 
							monitorInterval)
						{
							BytesTransferred(this, 
								new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
							bytesSinceNotify = 0L;
						}
					}
				}
			}
			catch (SystemException e)
			{	
				thrown = e;
			}
			
			try
			{
				localWriter.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing output stream",e);
			}

			try
			{
				// close reader
				if (dataReader != null)
					dataReader.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing data socket",e);
			}

			try
			{
				response.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing response",e);
			}

			if (thrown != null)
			{
				if (deleteOnFailure)
				{
					lfile.Delete();
				}
				log.Error("Caught exception", thrown);
				throw thrown;
			}

			// notify transfer complete
			if (BytesTransferred != null && !userCancel)
			{
				BytesTransferred(this, 
					new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
			}
		}
		
		/// <summary>
		/// Get ASCII file and output to a Stream
		/// </summary>
		private void GetASCII(Stream outputStream, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("GetASCII(stream, " + remoteFile + ")");

			// ASCII gets use a StreamReader/StreamWriter so line endings are converted

			StreamWriter outputWriter = dataEncoding == null ?
											new StreamWriter(outputStream) :
											new StreamWriter(outputStream, dataEncoding);

			
			// Response stream that we read will be text so use StreamReader here.
			StreamReader dataReader = null;
			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
				
				// OK from HTTP GET (200)
				if (response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': " + response.GetStatusDescription());

			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);

				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			// copy to local file
			SystemException thrown = null;
			lastBytesTransferred = 0L;			

			// Open the http input stream
			try
			{
				Stream dataStream = response.GetStream();

				// file input streams. Response will always be text
				dataReader = dataEncoding == null ? 
					new StreamReader(dataStream) : 
					new StreamReader(dataStream, dataEncoding);

				long bytesSinceNotify=0L;
				string line;

				if (throttler != null)
					throttler.Reset();

				while ((line = ReadTextLine(dataReader)) != null && !userCancel)
				{
					lastBytesTransferred += line.Length + 2;
					bytesSinceNotify += (line.Length + 2);

					outputWriter.WriteLine(line);

					// No transfer speed checking for directory listings
					if (!this.currentlyListing && throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);
					// Now notify...
					if (!currentlyListing || (currentlyListing && transferNotifyListings))
					{
						if (BytesTransferred != null &&
							!userCancel &&
							bytesSinceNotify >= 
							monitorInterval)
						{
							BytesTransferred(this, 
								new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
							bytesSinceNotify = 0L;
						}
					}
				}

				// Flush writer only. 
				outputWriter.Flush();
			}
			catch (SystemException e)
			{	
				thrown = e;
			}
			
			try
			{
				// Close the writer only if requested
				if (closeStreams)
					outputWriter.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing output stream",e);
			}

			try
			{
				// close reader
				if (dataReader != null)
					dataReader.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing data socket",e);
			}

			try
			{
				response.Close();
			}
			catch(SystemException e)
			{
				log.Warn("Caught exception closing response",e);
			}

			if (thrown != null)
			{
				log.Error("Caught exception", thrown);
				throw thrown;
			}

			// notify transfer complete
			if (!currentlyListing || (currentlyListing && transferNotifyListings))
			{
				if (BytesTransferred != null && !userCancel)
				{
					BytesTransferred(this, 
						new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
				}
			}
		}
		/// <summary>
		/// Get binary file.
		/// </summary>
		private void GetBinary(string localFile, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("GetBinary(" + localFile + ", " + remoteFile + ")");

			FileInfo			lfile = new FileInfo(localFile);
			FileMode			outMode;

			// Append in resume case
			if (isResuming)
				outMode = FileMode.Append;
			else
				outMode = FileMode.Create;

			BufferedStream		localoutput = null;

			if (lfile.Exists)
			{
				// -- Local file already exists --
				if ((lfile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					throw new FTPException(localFile + " is readonly - cannot write");
				else
				{
					if (isResuming)
						if (resumeMarker == 0)
							resumeMarker = lfile.Length;
						else
							log.Debug("Resume marker already set explicitly: " + resumeMarker);
					else
						resumeMarker = 0;

					log.Debug("Local file exists. ResumeMarker=" + resumeMarker);

					localoutput = 
							new BufferedStream(new FileStream(localFile, outMode));
				}
			}
			
			if (isResuming && resumeMarker > 0)
			{
				// resume from the position
				int range = (int)resumeMarker;
				log.Debug("Adding range="+range);
				httpRequest.AddRange(range);
			}

			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();

				LogResponse(response);

				// Accept OK(200 GET), PartialContent(206 RESUME/RANGE) repsonses.
				if ((response.GetStatusCode() != System.Net.HttpStatusCode.OK
					&& response.GetStatusCode() != System.Net.HttpStatusCode.PartialContent)
					|| (isResuming && resumeMarker > 0 && response.GetStatusCode() != System.Net.HttpStatusCode.PartialContent))
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': " + response.GetStatusDescription());
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);

				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			// successful request
			// keep cookies returned for next request 
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			// copy to local file
			if (localoutput == null)
			{
				// creates local file
				localoutput = 
					new BufferedStream(new FileStream(localFile, outMode));
			}

			// binary transfer
			BufferedStream datainput = null;
			lastBytesTransferred = 0L;
			SystemException	thrown = null;

			try
			{
				datainput = new BufferedStream(response.GetStream());
				// binary transfer

				long bytesSinceNotify = 0L;
				byte[] chunk = new byte[tBufferSize];

				if (throttler != null)
					throttler.Reset();
				
				int n;
				while ((n = ReadChunk(datainput, chunk, tBufferSize)) > 0 && !userCancel)
				{
					localoutput.Write(chunk, 0, n);
					lastBytesTransferred += n;
					bytesSinceNotify += n;

					if (!currentlyListing && throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);

					if (!currentlyListing || (currentlyListing && transferNotifyListings))
					{
						if (BytesTransferred != null &&
							!userCancel &&
							bytesSinceNotify >= 
								monitorInterval)
						{
							BytesTransferred(this, 
								new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
							bytesSinceNotify = 0L;
						}
					}
				}
			}
			catch (SystemException e)
			{	
				thrown = e;
			}
			finally
			{
				// Finished resuming. Clear settings. Need to do this in a finally block
				// as exceptions may occur on transfer and client may want to reattempt.
				isResuming = false;
				resumeMarker = 0L;

				try
				{
					localoutput.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing output stream",e);
				}

				try
				{
					if (datainput != null)
						datainput.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing data socket",e);
				}

				try
				{
					response.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing response",e);
				}


				if (thrown != null)
				{
					if (deleteOnFailure)
					{
						lfile.Delete();
					}

					log.Error("Caught exception", thrown);
					throw thrown;
				}
				// notify transfer complete
				if (!currentlyListing || (currentlyListing && transferNotifyListings))
				{
					if (BytesTransferred != null && !userCancel)
					{
						BytesTransferred(this, 
							new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
					}
				}
				log.Debug("Transferred "+lastBytesTransferred+" bytes from remote host");
			}
		}

		/// <summary>
		/// Get binary file and output to a Stream
		/// </summary>
		/// <param name="outputStream"></param>
		private void GetBinary(Stream outputStream, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("GetBinary(stream, " + remoteFile + ")");

			if (isResuming && resumeMarker > 0)
			{
				// resume from the position
				int range = (int)resumeMarker;
				log.Debug("Adding range="+range);
				httpRequest.AddRange(range);
			}

			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();

				LogResponse(response);

				// Accept OK(200 GET), PartialContent(206 RESUME/RANGE) repsonses.
				if ((response.GetStatusCode() != System.Net.HttpStatusCode.OK
					&& response.GetStatusCode() != System.Net.HttpStatusCode.PartialContent)
					|| (isResuming && resumeMarker > 0 && response.GetStatusCode() != System.Net.HttpStatusCode.PartialContent))
					throw new FTPException("Failed to retrieve file '" + remoteFile + "': " + response.GetStatusDescription());

			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);

				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}

			
			// successful request
			// keep cookies returned for next request 
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

			BufferedStream localoutput = new BufferedStream(outputStream);

			// binary transfer
			BufferedStream datainput = null;
			lastBytesTransferred = 0L;
			SystemException	thrown = null;

			try
			{
				datainput = new BufferedStream(response.GetStream());
				// binary transfer

				long bytesSinceNotify = 0L;
				byte[] chunk = new byte[tBufferSize];

				if (throttler != null)
					throttler.Reset();
				int n;
				while ((n = ReadChunk(datainput, chunk, tBufferSize)) > 0 && !userCancel)
				{
					localoutput.Write(chunk, 0, n);
					lastBytesTransferred += n;
					bytesSinceNotify += n;

					if (!currentlyListing && throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);

					if (!currentlyListing || (currentlyListing && transferNotifyListings))
					{
						if (BytesTransferred != null &&
							!userCancel &&
							bytesSinceNotify >= 
							monitorInterval)
						{
							BytesTransferred(this, 
								new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
							bytesSinceNotify = 0L;
						}
					}
				}
				// Only flush output stream
				localoutput.Flush();
			}
			catch (SystemException e)
			{	
				thrown = e;
			}
			finally
			{
				// Finished resuming. Clear settings. Need to do this in a finally block
				// as exceptions may occur on transfer and client may want to reattempt.
				isResuming = false;
				resumeMarker = 0L;

				try
				{
					// Close the writer only if requested
					if (closeStreams)
						localoutput.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing output stream",e);
				}

				try
				{
					if (datainput != null)
						datainput.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing data socket",e);
				}

				try
				{
					response.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing response",e);
				}
				
				if (thrown != null)
				{
					log.Error("Caught exception", thrown);
					throw thrown;
				}

				// notify transfer complete
				if (!currentlyListing || (currentlyListing && transferNotifyListings))
				{
					if (BytesTransferred != null && !userCancel)
					{
						BytesTransferred(this, 
							new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
					}
				}
				log.Debug("Transferred "+lastBytesTransferred+" bytes from remote host");
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		public byte[] Get(string remoteFile)
		{
			log.Debug("Get(" + remoteFile + ")");
			byte[] bytes = null;
			using (MemoryStream outputStream = new MemoryStream())
			{
				Get(outputStream, remoteFile);
				bytes = outputStream.ToArray();
			}
			return bytes;
		}
		internal virtual int ReadChunk(Stream input, byte[] chunk, int chunksize)
		{
			return input.Read(chunk, 0, chunksize);
		}
		internal virtual int ReadCharacter(StreamReader input)
		{
			return input.Read();
		}
		internal virtual string ReadTextLine(StreamReader input)
		{
			return input.ReadLine();
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="remoteFile"></param>
		public void Put(byte[] bytes, string remoteFile)
		{
			Put(bytes,remoteFile,false);
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="remoteFile"></param>
		/// <param name="append"></param>
		public virtual void Put(byte[] bytes, string remoteFile, bool append)
		{
			MemoryStream inputStream = new MemoryStream(bytes);
			Put(inputStream, remoteFile, append);

			inputStream.Close();
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="localPath"></param>
		/// <param name="remoteFile"></param>
		public void Put(string localPath, string remoteFile)
		{
			Put(localPath,remoteFile,false);
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="localPath"></param>
		/// <param name="remoteFile"></param>
		/// <param name="append">ignored</param>
		public virtual void Put(string localPath, string remoteFile, bool append)
		{
			log.Debug("Put(" + localPath + ", " + remoteFile + "," + append + ")");

			// Always "PUT" for uploads
			HttpRequestBase httpRequest = CreateRequest(localPath, remoteFile);
			httpRequest.SetHttpMethod("PUT");
			lastFileTransferred = httpRequest.GetRequestPath();

			if (localPath != null && Directory.Exists(localPath))
			{
				localPath = Path.Combine(localPath, remoteFile);
				log.Debug("Setting local path to " + localPath);
			}

			if (TransferStartedEx != null)
			{
				// Allow the local file path to be modified
				TransferEventArgs e = 
					new TransferEventArgs(localPath, remoteFile,
							TransferDirection.UPLOAD, transferType);
				TransferStartedEx(this, e);
				localPath = e.LocalFilePath;
			}

			ResetDataSocket();
			try
			{
				if (transferType == FTPTransferType.ASCII)
					PutASCII(localPath, remoteFile, httpRequest);
				else // BINARY
					PutBinary(localPath, remoteFile, httpRequest);
			}
			catch (IOException e)
			{
				log.Error("SystemException in Put(string,string)", e);
				throw;
			}

			if (TransferCompleteEx != null)
			{
				TransferCompleteEx(this,
					new TransferEventArgs(localPath, remoteFile,
					TransferDirection.UPLOAD, transferType));
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="srcStream"></param>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		public long Put(Stream srcStream, string remoteFile)
		{
			return Put(srcStream, remoteFile, false);
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="srcStream"></param>
		/// <param name="remoteFile"></param>
		/// <param name="append">ignored</param>
		/// <returns></returns>
		public virtual long Put(Stream srcStream, string remoteFile, bool append)
		{
			// Always "PUT" for uploads
			HttpRequestBase httpRequest = CreateRequest(remoteFile);
			httpRequest.SetHttpMethod("PUT");

			if (TransferStartedEx != null)
			{
				TransferEventArgs e = 
					new TransferEventArgs(srcStream, remoteFile,
						TransferDirection.UPLOAD, transferType);
				TransferStartedEx(this, e);
			}

			ResetDataSocket();
			try
			{
				if (transferType == FTPTransferType.ASCII)
					PutASCII(srcStream, remoteFile, httpRequest, false);
				else // BINARY
					PutBinary(srcStream, remoteFile, httpRequest, false);
			}
			catch (IOException e)
			{
				log.Error("SystemException in Put(string,string)", e);
				throw;
			}

			if (TransferCompleteEx != null)
			{
				TransferCompleteEx(this,
					new TransferEventArgs(srcStream, remoteFile,
					TransferDirection.UPLOAD, transferType));
			}

			return lastBytesTransferred;
		}

		/// <summary>
		/// Put ASCII file. Always 'overwrite' mode
		/// </summary>
		private void PutASCII(string localFile, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("PutASCII(" + localFile + ", " + remoteFile + ")");

			// ASCII puts use a StreamReader/StreamWriter so line endings are converted

			Stream fs = null;
			try
			{
				fs = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception e)
			{
				String error = "Failed to open file '" + localFile + "'";
				log.Error(error, e);
				throw new FTPException(error);
			}

			PutASCII(fs, remoteFile, httpRequest, true);
		}

		/// <summary>
		/// Put ASCII file. Always 'overwrite' mode
		/// </summary>
		private void PutASCII(Stream input, string remoteFile, HttpRequestBase httpRequest, bool ownInput)
		{
			StreamReader inputReader = null;
			StreamWriter outputWriter = null;
			Exception thrown = null;
			lastBytesTransferred = 0L;
			
			try
			{

				inputReader = dataEncoding == null ?
					new StreamReader(input) :
					new StreamReader(input, dataEncoding);

				outputWriter = dataEncoding == null ?
								new StreamWriter(httpRequest.GetStream()) :
								new StreamWriter(httpRequest.GetStream(), dataEncoding);

				long bytesSinceNotify = 0L;
				string line;
				if (throttler != null)
					throttler.Reset();
				
				while ((line = inputReader.ReadLine()) != null && !userCancel)
				{
					lastBytesTransferred += line.Length + 2;
					bytesSinceNotify += (line.Length + 2);
					
					outputWriter.Write(line);
					outputWriter.Write("\r\n");
					
					if (throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);

					if (BytesTransferred != null && !userCancel &&
						bytesSinceNotify >= monitorInterval)
					{
						BytesTransferred(this, 
							new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
						bytesSinceNotify = 0L;
					}
				}
			}
			catch (Exception e)
			{	
				log.Error("Caught exception " + e.Message);
				thrown = e;
			}
			finally
			{
				try {
					if (ownInput || closeStreams) {
						log.Debug("Closing source stream");
						input.Close();
						if (inputReader != null)
							inputReader.Close();
					}
				}
				catch(SystemException e) {
					log.Warn("Caught exception closing stream", e);
				}

				try {
					if (outputWriter != null)
						outputWriter.Flush();
				}
				catch(SystemException e) {
					log.Warn("Caught exception flushing output-stream", e);
				}

				try {
					if (outputWriter != null)
						outputWriter.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing output-stream", e);
				}

				if (thrown != null)
				{
					log.Error("Caught exception", thrown);
					throw thrown;
				}

				if (BytesTransferred != null && !userCancel)
				{
					BytesTransferred(this, 
						new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
				}

			}

			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
				
				// Expect 201 Created for a new file, 204 No Content or 200 OK for a replaced one
				if (response.GetStatusCode() != System.Net.HttpStatusCode.Created && response.GetStatusCode() != System.Net.HttpStatusCode.NoContent
					&& response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException("Failed to upload file '" + remoteFile + "': " + response.GetStatusDescription());
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);

				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}
			
			// successful request
			// keep cookies returned for next request 
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

		}
		
		/// <summary>
		/// Put binary file.
		/// </summary>
		private void PutBinary(string localFile, string remoteFile, HttpRequestBase httpRequest)
		{
			log.Debug("PutBinary(" + localFile + ", " + remoteFile + ")");

			Stream			input = null;

			try
			{
				input = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception e)
			{
				string error = "Failed to open file '" + localFile + "'";
				log.Error(error, e);
				throw new FTPException(error);
			}
			
			PutBinary(input, remoteFile, httpRequest, true);
		}
		/// <summary>
		/// Put binary file.
		/// </summary>
		private void PutBinary(Stream input, string remoteFile, HttpRequestBase httpRequest, bool ownInput)
		{
			httpRequest.SetFileSize(input.Length);

			BufferedStream localinput = null;
			BufferedStream dataoutput = null;

			Exception thrown = null;
			lastBytesTransferred = 0L;
			
			try
			{
				localinput = new BufferedStream(input);

				dataoutput = new BufferedStream(httpRequest.GetStream());

				// binary transfer

				byte[] chunk = new byte[tBufferSize];
				long bytesSinceNotify = 0L;
				int count = 0;
				if (throttler != null)
					throttler.Reset();
				

				while ((count = localinput.Read(chunk, 0, chunk.Length)) > 0 && !userCancel)
				{
					dataoutput.Write(chunk, 0, count);
					lastBytesTransferred += count;
					bytesSinceNotify += count;
					if (throttler != null)
						throttler.ThrottleTransfer(lastBytesTransferred);

					if (BytesTransferred != null && !userCancel &&
						bytesSinceNotify >= monitorInterval)
					{
						BytesTransferred(this, 
							new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
						bytesSinceNotify = 0L;
					}
				}
			}
			catch (Exception e)
			{
				log.Error("Caught exception " + e.Message);
				thrown = e;
			}
			finally
			{
				isResuming = false;
				resumeMarker = 0L;

				try {
					if (ownInput || closeStreams) {
						log.Debug("Closing source stream");
						if (localinput != null)
							localinput.Close();
					}
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing stream", e);
				}

				try {
					if (dataoutput != null)
						dataoutput.Flush();
				}
				catch(SystemException e) {
					log.Warn("Caught exception flushing output-stream", e);
				}

				try {
					if (dataoutput != null)
						dataoutput.Close();
				}
				catch(SystemException e)
				{
					log.Warn("Caught exception closing output-stream", e);
				}

				if (thrown != null)
				{
					log.Error("Caught exception", thrown);
					throw thrown;
				}

				if (BytesTransferred != null && !userCancel)
				{
					BytesTransferred(this, 
						new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, resumeMarker));
				}
				log.Debug("Transferred "+lastBytesTransferred+" bytes to remote host");
			}

			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();

				LogResponse(response);

				// Expect 201 Created for a new file, 204 No Content or 200 OK for a replaced one
				if (response.GetStatusCode() != System.Net.HttpStatusCode.Created && response.GetStatusCode() != System.Net.HttpStatusCode.NoContent
					&& response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException("Failed to upload file '" + remoteFile + "': " + response.GetStatusDescription());
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);

				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}

			// successful request
			// keep cookies returned for next request 
			if (response.Cookies.Count > 0)
				cookies = response.Cookies;

		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		public void CdUp()
		{
			if (!currentDirectory.Equals("/"))
			{
				// remove trailing slash
				currentDirectory = currentDirectory.TrimEnd(new char[]{'/'});

				int pos = currentDirectory.LastIndexOf('/');

				if (pos > 0)
					currentDirectory = currentDirectory.Substring(0, pos);
				else if (pos == 0)
					currentDirectory = "/";
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.IFileTransferClient"/>
		/// </summary>
		/// <param name="dir"></param>
		public virtual void ChDir(string dir)
		{
			if (dir == null)
				throw new ArgumentNullException("dir");

			log.Debug("CurrentDir=" + currentDirectory + "; ChangeDir=" + dir);

			if (dir.Equals(".."))
			{
				CdUp();
			}
			else if (dir.StartsWith("http:") || dir.StartsWith("/") ||
					 dir.StartsWith("https"))
			{
				// absolute path replaces
				currentDirectory = dir;
			}
			else
			{
				if (currentDirectory.EndsWith("/"))
					currentDirectory += dir;
				else
				{
					// if the current path looks like it contains a file then remove that
					// and append the new path
					if (LooksLikeFilename(currentDirectory))
					{
						int idx = currentDirectory.LastIndexOf('/');
						if (idx >= 0)
						{
							currentDirectory = currentDirectory.Substring(0, idx);
						}
					}
					currentDirectory = currentDirectory + "/" + dir; // add our path
				}
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <returns></returns>
		public string[] Dir()
		{
			return Dir(null);
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dirname"></param>
		/// <param name="full">ignored</param>
		/// <returns></returns>
		public string[] Dir(string dirname, bool full)
		{
			return Dir(dirname);
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dirname"></param>
		/// <returns></returns>
		public virtual string[] Dir(string dirname)
		{
			if (dirname == null)
				dirname = "";

			// Do a listing with BINARY transfer mode to get implicit
			// CRLF decoding
			FTPTransferType savedTransfer = transferType;
			transferType = FTPTransferType.BINARY;
			byte[] bytes = null;
			try
			{
				currentlyListing = true;
				bytes = this.Get(Path.Combine(currentDirectory, dirname));
			}
			finally
			{
				currentlyListing = false;
			}
			transferType = savedTransfer;
        
			// parse out URL references in response
			string rstr = this.dataEncoding.GetString(bytes, 0, bytes.Length);
                  
			MatchCollection matches = this.linkRegex.Matches(rstr);
			string[] list = new string[matches.Count];
			int i = 0;
			foreach (Match m in matches)
			{
				string rawUrl = m.Groups["url"].Value;
				list[i++] = rawUrl;

			}
			return list;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dirname"></param>
		/// <returns></returns>
		public virtual FTPFile[] DirDetails(string dirname)
		{
			// Do a listing with BINARY transfer mode to get implicit
			// CRLF decoding
			FTPTransferType savedTransfer = transferType;
			transferType = FTPTransferType.BINARY;
			byte[] bytes = Get (Path.Combine(currentDirectory, dirname));
			transferType = savedTransfer;
        
			// parse out URL references in response
			string rstr = this.dataEncoding.GetString(bytes, 0, bytes.Length);
                  
			MatchCollection matches = this.linkRegex.Matches(rstr);
			FTPFile[] files = new FTPFile[matches.Count];
			int i = 0;
			foreach (Match m in matches)
			{
				string rawUrl = m.Groups["url"].Value;
				string linkText = m.Groups["name"].Value;

				// Check if this is a directory link
				bool isDir = false;
				isDir = LooksLikeDirectory(rawUrl);
				FTPFile file = new FTPFile(rawUrl, 0, isDir, new DateTime(0));
				files[i++] = file;

				// Fire event
				if (ParseHtmlLink != null)
				{
					ParseHtmlLinkEventArgs e = 
						new ParseHtmlLinkEventArgs(file, rawUrl, linkText);

					ParseHtmlLink(this, e);
				}
			}
			return files;
		}
        /// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="includeSubdirectories"></param>
        /// <returns></returns>
        public virtual FTPFile[] DirDetails(string directory, bool includeSubdirectories)
        {
            if (includeSubdirectories)
            {
                return this.subdirDirListHelper.DirDetails(directory);
            }
            else
            {
                return this.DirDetails(directory);
            }
        }

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dirname"></param>
		/// <param name="dirListCallback">ignored</param>
		/// <returns></returns>
		public virtual FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Check if this is a directory link - ends with '/' e.g. "/NetLib/". Also check
		/// for no file. We call this a dir.
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		private bool LooksLikeDirectory(string url)
		{
			if (url.EndsWith("/"))
				return true;
			else
				return LooksLikeFilename(url);
		}
		/// <summary>
		/// Checks whether the URL contains a protocol or looks like it resolves to a
		/// file with a web page extension (e.g .asp etc).
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		private bool LooksLikeFilename(string url)
		{
			url = url.ToLower();
			if (url.StartsWith("http:") ||
				url.StartsWith("https:"))
			{
				// Don't care about this, contains protocol
				return true;
			}
			else
			{
				// Only care about the last section of the URL
				string remainder = url;
				int idx = url.LastIndexOf('/');
				if (idx >= 0 && ((idx + 1) < url.Length))
				{
					remainder = url.Substring(idx+1); // filename portion of url
				}

				// From here its a guessing game :)
				// Test of remainder
				if (remainder.IndexOf(".html") >= 0 || remainder.IndexOf(".htm") >= 0 ||
					remainder.IndexOf(".shtml") >= 0 || remainder.IndexOf(".php") >= 0 ||
					remainder.IndexOf(".asp") >= 0 || remainder.IndexOf(".aspx") >= 0 ||
					remainder.IndexOf(".pl") >= 0 || remainder.IndexOf(".jsp") >= 0)
                {
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <returns></returns>
		public FTPFile[] DirDetails()
		{
			return DirDetails("");
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dir"></param>
		public void MkDir(string dir)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <returns></returns>
		public string Pwd()
		{
			return currentDirectory;
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="dir"></param>
		public void RmDir(string dir)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		public bool Exists(string remoteFile)
		{
			HttpRequestBase httpRequest = CreateRequest(remoteFile);
			httpRequest.SetHttpMethod("HEAD");
			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
	
				if (response.GetStatusCode() == System.Net.HttpStatusCode.OK)
					return true;
				else
					return false;
			}
			catch (WebException we)
			{ 

				response = new HttpResponseAdapter((HttpWebResponse)we.Response);
				LogResponse(response);

				switch (response.GetStatusCode())
				{
					case System.Net.HttpStatusCode.NotFound: // 404
					case System.Net.HttpStatusCode.MovedPermanently: // 301
					case System.Net.HttpStatusCode.Gone: // 410, permanently removed
						return false;

					default:
						log.Error(we.Message, we);
						throw new FTPException(we.Message, we);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}

		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		public virtual void Delete(string remoteFile)
		{
			HttpRequestBase httpRequest = CreateRequest(remoteFile);
			httpRequest.SetHttpMethod("DELETE");
			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
	
				if (response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException("Failed to delete file");
			}
			catch (WebException we)
			{ 
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				response = webResponse != null ? new HttpResponseAdapter(webResponse) : null;
				LogResponse(response);
				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		public virtual DateTime ModTime(string remoteFile)
		{
			HttpRequestBase httpRequest = CreateRequest(remoteFile);
			httpRequest.SetHttpMethod("HEAD");
			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
	
				if (response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException ("File not found '" + remoteFile + "': " + response.GetStatusDescription());


				return response.GetLastModified();
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);
				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}

		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <param name="modTime"></param>
		public void SetModTime(string remoteFile, DateTime modTime)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		public virtual void Rename(string from, string to)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteFile"></param>
		/// <returns></returns>
		public virtual long Size(string remoteFile)
		{
			HttpRequestBase httpRequest = CreateRequest(remoteFile);
			httpRequest.SetHttpMethod("HEAD");
			HttpResponseBase response = null;
			try
			{
				response = httpRequest.GetResponse();
				LogResponse(response);
	
				if (response.GetStatusCode() != System.Net.HttpStatusCode.OK)
					throw new FTPException ("File not found '" + remoteFile + "': " + response.GetStatusDescription());


				return response.GetContentLength();
			}
			catch (WebException we)
			{ 
				// Log the full failure response
				LogResponse(response);
				log.Error(we.Message, we);
				throw new FTPException(we.Message, we);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message, ex);
				throw new FTPException(ex.Message, ex);
			}
			finally
			{
				if (response != null)
					response.Close();
			}

		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		public virtual void CancelTransfer()
		{
			userCancel = true;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		public virtual void Resume()
		{
			if (transferType.Equals(FTPTransferType.ASCII))
				throw new FTPException("Resume only supported for BINARY transfers");

			isResuming = true;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="offset"></param>
		public void ResumeDownload(long offset)
		{
			this.Resume();

			if (offset < 0L)
				throw new FTPException("Offset must be >= 0");

			this.resumeMarker = offset;
		}
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		public virtual void CancelResume()
		{
			isResuming = false;
		}

        private ClientRecursiveOperations subdirDirListHelper;

        /// <summary>
        /// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
        /// </summary>
        public int CountBeforeSleep
        {
            get { return subdirDirListHelper.CountBeforeSleep; }
            set { subdirDirListHelper.CountBeforeSleep = value; }
        }
        /// <summary>
        /// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
        /// </summary>
        public bool SleepEnabled
        {
            get { return subdirDirListHelper.SleepEnabled; }
            set { subdirDirListHelper.SleepEnabled = value; }
        }
        /// <summary>
        /// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
        /// </summary>
        public int SleepTime
        {
            get { return subdirDirListHelper.SleepTime; }
            set { subdirDirListHelper.SleepTime = value; }
        }

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="wildcard"></param>
		public void MultipleDelete(string wildcard) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="filter"></param>
		public void MultipleDelete(FileFilter filter) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

 
		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteDir"></param>
		/// <param name="wildcard"></param>
		/// <param name="recurse"></param>
		public void MultipleDelete(string remoteDir, string wildcard, bool recurse) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteDir"></param>
		/// <param name="filter"></param>
		/// <param name="recurse"></param>
		public void MultipleDelete(string remoteDir, FileFilter filter, bool recurse) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="remoteDir"></param>
		public void MultipleDeleteDirectories(string remoteDir) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="wildcard"></param>
		public void MultiplePut(string localDir, string wildcard) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="filter"></param>
		public void MultiplePut(string localDir, FileFilter filter) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="remoteDir"></param>
		/// <param name="wildcard"></param>
		/// <param name="recurse"></param>
		public void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse)  
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="remoteDir"></param>
		/// <param name="filter"></param>
		/// <param name="recurse"></param>
		public void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse)  
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="wildcard"></param>
		public void MultipleGet(string localDir, string wildcard) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="filter"></param>
		public void MultipleGet(string localDir, FileFilter filter) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="remoteDir"></param>
		/// <param name="wildcard"></param>
		/// <param name="recurse"></param>
		public void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		/// <param name="localDir"></param>
		/// <param name="remoteDir"></param>
		/// <param name="filter"></param>
		/// <param name="recurse"></param>
		public void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse) 
		{ 
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// <see cref="EnterpriseDT.Net.Ftp.FTPClientInterface"/>
		/// </summary>
		[Obsolete("Use ProxySettings")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public SocksContext SocksContext
		{
			get { return socks; }
			set { throw new NotSupportedException("This property is not supported - use ProxySettings"); }
		}

		private static System.Net.Security.RemoteCertificateValidationCallback certHandler;
		/// <summary>Set on this client's requests only, never for the whole process.</summary>
		private System.Net.Security.RemoteCertificateValidationCallback serverCertificateCallback;
		private static bool ValidateServerCertificateCB
			(object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return true;
		}
	}
}
