#region Using namespaces

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;

using EnterpriseDT.Net.ObroVo.Properties;

#endregion

namespace EnterpriseDT.Net.ObroVo
{
	/// <summary>
	/// Adds a file to a list of shared files.
	/// </summary>
	public class StoreFileJob: FileJob
	{
		#region Private fields
		private long expectedFileSize;
		private ShareType shareType;
		private string password;
		private DateTime expiryDate;

		#endregion

		/// <summary>
		/// Default constructor for after deserializing.
		/// </summary>
		public StoreFileJob(Host host): base(host)
		{
			// -1 marks an unknown size; Run then omits the size argument unless a password share
			// is used.
			this.expectedFileSize = -1;
		}

		/// <summary>
		/// Constructor used when creating fresh jobs.
		/// </summary>
		public StoreFileJob(Host host, string remoteFile, long expectedFileSize, ShareType shareType,
							string password, DateTime expiryDate)
			: base(host, remoteFile)
		{
			this.expectedFileSize = expectedFileSize;
			this.shareType = shareType;
			this.password = password;
			this.expiryDate = expiryDate;
		}

		/// <summary>
		/// Gets the human readable description of this job.
		/// </summary>
		public override string MessageDescription
		{
			get { return "Store file"; }
		}

		/// <summary>
		/// Deserialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public override void Deserialize(IDictionary<string, object> properties)
		{
			base.Deserialize(properties);
			// The stored value must deserialise as a long; another numeric type would fail the
			// cast.
			expectedFileSize = (long)properties["expectedFileSize"];
			if (properties.ContainsKey("expiryDate"))
			{
				// Parsed with current culture settings, while Serialize writes a fixed 24-hour
				// format.
				expiryDate = DateTime.Parse((string)properties["expiryDate"]);
			}
			// Earlier versions used a boolean instead of ShareType. This helps us handle the change.
			if (properties.ContainsKey("shareType"))
				shareType = (ShareType)Enum.Parse(typeof(ShareType), (string)properties["shareType"]);
			else if (properties.ContainsKey("enabledLinkSharing"))
				shareType = (bool)properties["enabledLinkSharing"] ? ShareType.Share : ShareType.NoShare;
		}

		/// <summary>
		/// Serialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public override void Serialize(IDictionary<string, object> properties)
		{
			base.Serialize(properties);
			properties["expectedFileSize"] = expectedFileSize;
			properties["shareType"] = shareType.ToString();
			properties["expiryDate"] = expiryDate.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Run the job.
		/// </summary>
		public override IEnumerable<bool> Run()
		{
			// Thrown on the first step, so it reaches Step as a general exception and follows the
			// connection and retry checks there.
			if (!host.SupportsPasswordSharing && shareType == ShareType.SharePassword)
				throw new System.NotSupportedException("Password-protected sharing is not supported by the server.");

			CheckFilename();

			// Set before the command is sent so the file's state shows an identifier is being
			// obtained.
			host.SetFileStatus(RemoteFile, SharedFileStatus.GettingShareId);

			string command;
			if (shareType == ShareType.NoShare)
			{
				// Older servers don't support both sharing and creating a file at the same time.
				command = host.SupportsStoreFile ? "StoreFile" : "AddFile";
			}
			else
			{
				command = "ShareFile";
			}
			if (shareType == ShareType.SharePassword)
			{
				if (password == null)
					throw new ArgumentNullException("Password");
				// Password shares always send the size argument, even when it is -1.
				BeginInvokeCommand(command, RemoteFile, password, expectedFileSize);
			}
			else if (expectedFileSize >= 0)
			{
				BeginInvokeCommand(command, RemoteFile, expectedFileSize);
			}
			else
			{
				BeginInvokeCommand(command, RemoteFile);
			}
			JobStatus = "Sent " + command + " command";
			yield return true;

			string id = null;
			SharedFile sharedFile = null;
			try
			{
				string json = EndInvokeCommand();
				JobStatus = "Received " + command + " reply";
				// The reply is the share identifier later assigned to the file's share path.
				id = (string)JsonRpc.Unmarshall(json);

				// We know the file is now on the server so we can refresh the host's list
				sharedFile = host.GetSharedFile(RemoteFile);
				if (sharedFile == null)
				{
					throw new System.ApplicationException("Could not find file in file-list: " + RemoteFile);
				}
				if (expectedFileSize >= 0)
				{
					sharedFile.FileInfo.ExpectedFileSize = expectedFileSize;
				}
			}
			catch (JsonRpcRemoteException e)
			{
				// Remote errors end the job here; no further steps or upload happen.
				host.HandleRemoteException(e);
				yield break;
			}

			if (shareType != ShareType.NoShare)
			{
				// Enables the link share with the expiry date once the file has been created.
				BeginInvokeCommand("ChangeSharing", RemoteFile, true, expiryDate, false);
				JobStatus = "Sent ChangeSharing command";
				yield return true;

				try
				{
					EndInvokeCommand();
					JobStatus = "Received ChangeSharing reply";
				}
				catch (JsonRpcRemoteException e)
				{
					host.HandleRemoteException(e);
					yield break;
				}
			}

			// The upload starts only after the job is finished and the share path is set.
			sharedFile.SetSharePath(id);
			host.FinishJob(this);
			host.BeginUploading(sharedFile);
		}

	}
}
