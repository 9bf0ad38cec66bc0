namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// A subscriber receives a ParseHtmlLinkEventArgs when a link 
	/// has been encountered in an HTML page which is available over FTP.
	/// </summary>
	public class ParseHtmlLinkEventArgs : FTPEventArgs
	{

		private FTPFile ftpFile;
		private string href;
		private string text;

		/// <summary>
		/// All three values are stored as given, with no check; Href and Text may be null or empty
		/// if the caller passes them so.
		/// </summary>
		public ParseHtmlLinkEventArgs(FTPFile ftpFile, string href, string text)
		{
			this.ftpFile = ftpFile;
			this.href = href;
			this.text = text;
		}

		/// <summary>
		/// The FTPFile which has been located and parsed out of the 
		/// html file availble over ftp.
		/// </summary>
		public FTPFile FTPFile
		{
			get { return ftpFile; }
		}

		/// <summary>
		/// The value of the href attribute of the 
		/// link encountered in the file.
		/// </summary>
		public string Href
		{
			get { return href; }
		}

		/// <summary>
		/// The text associated with the link which was encountered.
		/// </summary>
		public string Text
		{
			get { return text; }
		}

	}
}
