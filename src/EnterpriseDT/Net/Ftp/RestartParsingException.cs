using System;

namespace EnterpriseDT.Net.Ftp
{
    ///<summary>
    ///    Thrown from the ParseFileInfo method when the file information is
    ///    badly formatted, but the response should be tried again.
    ///</summary>
    [Serializable]public class RestartParsingException : System.ApplicationException
    {
		///<summary>
		///    Creates an instance of this exception.
		///</summary>
		public RestartParsingException()
        {
		}

    }
}
