using System;

namespace EnterpriseDT.Net.Ftp
{
	///<summary>
	///	Thrown when an file transfers to and from an FTP server differ in some aspect.
	///</summary> 
	[Serializable]public class FTPIntegrityCheckException : FTPException
	{
		///<summary>
		///	Creates an instance of this exception with a message.
		///</summary> 
		public FTPIntegrityCheckException(string message) : base(message)
		{}
	}
}
