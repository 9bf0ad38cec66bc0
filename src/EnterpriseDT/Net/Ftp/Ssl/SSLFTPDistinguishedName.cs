using System.Collections;

namespace EnterpriseDT.Net.Ftp.Ssl {
	/// <summary>
	/// Represents a distinguished (X509) name.
	/// </summary>
	public class SSLFTPDistinguishedName {

	  private Hashtable names;
	  
		internal SSLFTPDistinguishedName(NativeDistinguishedName distinguishedName) {
		  // Each key is an attribute OID. If the name repeats an OID, such as two OU entries, the
		  // later value overwrites the earlier one, so only the last one is kept.
		  names = new Hashtable();
			for (int i = 0; i < distinguishedName.GetCount(); i++) {
			  names[distinguishedName.GetItem(i).Key] = distinguishedName.GetItem(i).Value;
			}
		}			
		
		/// <summary>
		/// Gets the common name of the subject.
		/// </summary>
		public string CommonName {
			get { return this["2.5.4.3"]; }
		}
	
		/// <summary>
		/// Gets the organization name of the subject.
		/// </summary>
		public string OrganizationName {
			get { return this["2.5.4.10"]; }
		}

		/// <summary>
		/// Gets the organizational unit name of the subject.
		/// </summary>
		public string OrganizationalUnitName {
			get { return this["2.5.4.11"]; }
		}

		/// <summary>
		/// Gets the street address of the subject.
		/// </summary>
		public string StreetAddress {
			get { return  this["2.5.4.9"]; }
		}

		/// <summary>
		/// Gets the locality name of the subject.
		/// </summary>
		public string LocalityName {
			get { return this["2.5.4.7"]; }
		}

		/// <summary>
		/// Gets the state or province name of the subject.
		/// </summary>
		public string StateOrProvinceName {
			get { return this["2.5.4.8"]; }
		}

		/// <summary>
		/// Gets the country name of the subject.
		/// </summary>
		public string CountryName {
			get { return this["2.5.4.6"]; }
		}	

		/// <summary>
		/// Gets a named element. The name must be a valid distinguished name OID, such as 2.5.4.3.
		/// </summary>
		public string this[string oid] {
			get {
			  // An OID not present in the name returns null instead of throwing, so each property
			  // below can be null.
			  return (string)names[oid];
			}			
		}
		
		public override string ToString() {
			// Returns null when the subject has no common name.
			return this.CommonName;
		}
	}
}
