using System;
using System.IO;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;

using EnterpriseDT.Util;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Util.Debug;


namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Represents the list of public keys for hosts to connect to. Consists of a collection of {@link PublicKey}s
	/// that represent public keys that are trusted.
	/// </summary>
	public class KnownHostsManager
	{
		/// <summary>
		/// Log to use
		/// </summary>
		private static Logger log;
		/// <summary>
		/// Characters that separate hosts in a known hosts file
		/// </summary>
		private static char[] hostSeparators;

		/// <summary>
		/// List of known hosts.
		/// </summary>
		Hashtable knownHosts;

		/// <summary>
		/// A manager for public key
		/// </summary>
		PublicKeyFactory keyFactory;
		/// <summary>
		/// The known hosts file for this manager
		/// </summary>
		string knownHostsFile;

		/// <summary>
		/// Writes public host key references to the known_hosts file.
		/// It will be an exact replica of what is in memory. Useful when
		/// host keys are to be added by piggy-backing the file-level protocol.
		/// </summary>
		public void WriteKnownHosts(string filename)
		{ 
			log.Debug("Writing to known hosts file '" + filename + "'");
			StreamWriter sw = null;

			try
			{
				// The file is overwritten, not appended to, so it ends up holding exactly the keys
				// in memory; comment lines from the file that was read are not kept.
				sw = new StreamWriter(filename);
				// Each host is written once per key type, so a host with an RSA and a DSA key
				// produces two lines, and hosts read from one comma-separated line are written
				// back one per line.
				foreach (string aHost in knownHosts.Keys)
				{
					Hashtable type2key = (Hashtable)knownHosts[aHost];
					if (type2key != null)
					{
						foreach (string type in type2key.Keys)
						{
							if (type != null)
							{
								PublicKey key = (PublicKey)type2key[type];
								
								if (key != null)
								{
									SshWire.PacketWriter buf = new SshWire.PacketWriter();
									// The type name is written into the blob ahead of the key
									// itself, so the Base64 text starts with the encoded type
									// name.
									buf.WriteString(type);
									key.WriteTo(buf); 
									string hostKey = Encoding.ASCII.GetString(SshKeys.Base64Codec.Encode(buf.ToByteArray()));
							
									sw.Write(aHost);
									sw.Write(" ");
									sw.Write(type); 
									sw.Write(" ");
									sw.WriteLine(hostKey);
								}
							}
						}
					}
				}
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
				}
			}
			log.Debug("Successfully written to known hosts file '" + filename + "'");
		}

		/// <summary>
		/// Initializes a KnownHostsManager object and reads the hosts
		/// in from the specified file.
		/// </summary>
		/// <param name="knownHostsFile">The filename of the known_hosts file with public host keys.</param>
		public void LoadKnownHosts(string knownHostsFile)
		{
			log.Info("Reading known hosts file '" + knownHostsFile + "'");
			// ReadWrite sharing lets the file be opened while another process holds it open for
			// writing.
			Stream file = new FileStream(knownHostsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			LoadKnownHosts(file);
			// If parsing throws, this line is skipped, but the reader in the stream overload still
			// closes the stream in its finally block.
			file.Close();
			// The file name is recorded only after a successful load, so a failed load leaves the
			// previous name in place.
			this.knownHostsFile = knownHostsFile;
			log.Info("Successfully read known hosts file '" + knownHostsFile + "'");
		}
		
		/// <summary>
		/// Initializes a KnownHostsManager object and reads the hosts
		/// in from the specified stream.
		/// </summary>
		/// <param name="knownHostStream">A Stream to read the known hoss from</param> 
		public void LoadKnownHosts(Stream knownHostStream)
		{
			StreamReader reader = null;

			try
			{ 
				reader = new StreamReader(knownHostStream);
				string line = null;
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					// Blank lines and comment lines are skipped; the parser throws when a
					// line splits into fewer than three items.
					if(line.Length > 0 && !line.StartsWith("#"))
						ParseKnownHostLine(line);
				}
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		///  Specifies the known hosts file to use for authenticating servers.
		/// </summary>
		[
			NotifyParentProperty(true),
			Description("File containing the list of known hosts and their public keys."),
			Editor(typeof(SshKeys.KnownHostsFileEditor), typeof(System.Drawing.Design.UITypeEditor)),
			DefaultValue((string)null)
		]
		public string KnownHostsFile 
		{
			get 
			{
				return knownHostsFile;
			}
			set 
			{
				if(value != null)
				{
					// Loading adds to the existing entries without clearing them first, so keys
					// from an earlier file stay in place.
					LoadKnownHosts(value);
				}
				else
				{	
					knownHostsFile = null;
					ClearKnownHosts();
				}
			}
		}

		/// <summary>
		/// If your application uses dynamic authentication instead of reading public keys from
		/// file system, use this method to clear all the cached public keys in the manager.
		/// </summary>
		public void ClearKnownHosts()
		{
			knownHosts.Clear();
		}

		/// <summary>
		/// Adds a known host to the the manager.
		/// <p>eg, manager.AddKnownHost("192.168.1.1", "/path/to/pubkey/file");</p>
		/// <p>or, manager.AddKnownHost("192.168.1.1", publicKeyFileAsByteArray);</p>
		/// </summary>
		/// <param name="host">The host or IP address of the host to add</param>
		/// <param name="publicKeyFile">The file that contains the public key of the host. This file
		/// must be in the OpenSSH format, RSA1, RSA2, or DSA</param>
		public void AddKnownHost(string host, string publicKeyFile)
		{
			PublicKey key = keyFactory.GeneratePublicKey(publicKeyFile);
			AddHostKey(host, key);
		}

		/// <summary>
		/// Adds a known host to the the manager.
		/// <p>eg, manager.AddKnownHost("192.168.1.1", "/path/to/pubkey/file");</p>
		/// <p>or, manager.AddKnownHost("192.168.1.1", publicKeyFileAsByteArray);</p>
		/// </summary>
		/// <param name="host">The host or IP address of the host to add</param>
		/// <param name="publicKeyFile">The file that contains the public key of the host. This file
		/// must be in the OpenSSH format, RSA1, RSA2, or DSA</param>
		public void AddKnownHost(string host, byte[] publicKeyFile)
		{
			PublicKey key = keyFactory.GeneratePublicKey(publicKeyFile);
			AddHostKey(host, key);
		}

		/// <summary>
		/// Answers the key for the specified host, if it is available. If not available, will
		/// return null.
		/// </summary>
		/// <param name="host">The host to get the key for</param>
		/// <param name="keyType">The type of key to return, 'DSA', 'RSA', etc.</param>
		/// <returns>The host key</returns>
		internal PublicKey GetHostKey(string host, string keyType)
		{
			if (host == null)
				return null;

			Hashtable type2key = (Hashtable) knownHosts[host];
			if (type2key != null)
			{
				// The result is null when the host is known but has no key of the requested type.
				return (PublicKey) type2key[keyType];
			}
			else
			{		
				return null;
			}
		}

		/// <summary>
		/// Answers the keys of the specified type for all hosts.
		/// </summary>
		/// <param name="keyType">The type of key to return, 'DSA', 'RSA', etc.</param>
		/// <returns>The host keys</returns>
		internal PublicKey[] GetHostKeys(string keyType)
		{
			ArrayList pkl = new ArrayList();
			foreach(Hashtable type2key in knownHosts.Values)
			{
				PublicKey key = (PublicKey) type2key[keyType];
				if(key != null)
					pkl.Add(key);
			}

			return (PublicKey[]) pkl.ToArray(typeof(PublicKey));
		}
		
		/// <summary>
		/// Adds the specified host and the information in the host line to the known hosts manager.
		/// </summary>
		/// <param name="line">The host line from a known hosts file to add</param>
		/// <exception cref="SFTPException">if the line is not of the correct format</exception>
		private void ParseKnownHostLine (string line)
		{		
			string[] items = SshKeys.KnownHostsParser.Split(line);
			
			// Any fields after the key, such as a trailing comment, are ignored.
			if (items.Length < 3)
				throw (new SFTPException("Failed to parse known_hosts line '" + line + "'"));

			string hosts = items[0];
			string type = items[1];
			byte[] keyBits = SshKeys.Base64Codec.Decode(Encoding.ASCII.GetBytes(items[2])); 
			
			// The type comes from the file line, but the key is stored under the name
			// AlgorithmResolver derives from the parsed key, so the two can differ.
			PublicKey key = keyFactory.ParsePublicKey(keyBits, type);
	
			Add(hosts, key);
		}	
				
		/// <summary>
		/// Adds the list of known hosts and there associated public key to the manager.
		/// </summary>
		/// <param name="hosts">A comma sperated list of hosts e.g. "localhost,127.0.0.1"</param>
		/// <param name="key">The public key associated with the host</param>
		public void Add(string hosts, PublicKey key)
		{
			string[] hs = hosts.Split(hostSeparators);
			foreach(string h in hs)
			{
				string host = h.Trim();
				if(host.Length > 0)
					AddHostKey(host, key);
			}
		}

		/// <summary>
		/// Has the specified key been already loaded? 
		/// </summary>
		/// <param name="host">The host</param>
		/// <param name="key">The key</param>
		public bool IsKeyLoaded(string host, PublicKey key)
		{
			if (host == null)
				return false;

			Hashtable type2key = (Hashtable) knownHosts[host];
			if (type2key == null)
				return false;

			// The key's algorithm is mapped to the same type name AddHostKey stores under, so the
			// lookup matches how the key was added.
			string type = AlgorithmResolver.GetAlgorithmName(key.Algorithm);		
					
			PublicKey ourkey = (PublicKey) type2key[type];
			if(ourkey == null)
				return false;
			if (ourkey.Equals(key))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Adds the specified host and the associated public key into the manager
		/// </summary>
		/// <param name="host">Host name to associate with</param>
		/// <param name="key">The public key of the host</param>
		public void AddHostKey(string host, PublicKey key)
		{
			Hashtable type2key = (Hashtable) knownHosts[host];
			if(type2key == null)
			{				
				type2key = new Hashtable();
				knownHosts[host] = type2key;
			}
			string type = AlgorithmResolver.GetAlgorithmName(key.Algorithm);		
			// A second key of the same type for a host replaces the first; a host keeps at most
			// one key per type.
			type2key[type] = key;
			log.Debug("Added " + type + " public key to host manager for host '" + host + "'");
		}

		/// <summary>
		/// Answers the number of hosts in the current manager.
		/// </summary>
		[Browsable(false)]
		public int NumHosts
		{ 
			// This counts distinct host names, not keys; a host with two key types counts as one.
			get { return knownHosts.Count; }
		}

		/// <summary>
		/// The file name of the loaded key file
		/// </summary>
		/// <returns>The file name of the loaded keys</returns>
		public override string ToString()
		{
			return knownHostsFile;
		}

		/// <summary>
		/// Default contructor
		/// </summary>
		public KnownHostsManager() 
		{
			knownHosts = new Hashtable();
			keyFactory = new PublicKeyFactory();
		}

		/// <summary>
		/// Static Construct
		/// </summary>
		static KnownHostsManager()
		{
			log = Logger.GetLogger("KnownHostsManager");
			hostSeparators = new char[]{','};
		}
	} // end of class
} // end of namespace
