namespace EnterpriseDT.Net.Ftp.Ssl {
	/// <summary>
	/// Represents an X509 extension
	/// </summary>
	public class SSLFTPExtension {
	
	  /// <summary>
	  /// Each property reads straight from the wrapped extension on every call, with no copy or
	  /// caching here.
	  /// </summary>
	  private NativeExtension extension;
	  
		internal SSLFTPExtension(NativeExtension extension) {
		  this.extension = extension;
		}		
		
		/// <summary>
		/// Gets the extension's object identifier.
		/// </summary>
		public string OID { 
			get { return extension.OID; }
		}
		
		/// <summary>
		/// Gets a value that indicates whether the extension should be considered critial.
		/// </summary>
		public bool IsCritical {
		  get { return extension.IsCritical; }
		}
		
		/// <summary>
		/// Gets the raw data of the extension.
		/// </summary>
		public byte[] Value {
			get { return extension.Value; }
		}
		
	}
}
