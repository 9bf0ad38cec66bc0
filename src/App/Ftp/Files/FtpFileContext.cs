using System.Collections;
using EnterpriseDT.Net.Ftp;

namespace App.Ftp.Files
{
	/// <summary>
	/// Local class for delegate parameter.
	/// </summary>
	internal class FtpFileContext
	{
		/// <summary>
		/// Passes the listing inputs and the collected resultList through one delegate argument.
		/// </summary>
		public ArrayList entryList;
		public FTPFileFactory fileFactory;
		public FTPFileCallback fileCallback;
		public ArrayList resultList;
	}
}
