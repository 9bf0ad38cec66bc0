using EnterpriseDT.Util.Debug;
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Net.ObroVo {

	public class ChangeSharingJob : FileJob {

		private ShareType shareType;
		private string password;
		private DateTime? newExpiryDate;

		public ChangeSharingJob(Host host) : base(host) {
		}

		public ChangeSharingJob(Host host, string remoteFile, ShareType shareType, 
			string password, DateTime? newExpiryDate) : base(host, remoteFile) {
			this.shareType = shareType;
			this.password = password;
			this.newExpiryDate = newExpiryDate;
		}

		#region Job

		public override string MessageDescription {
			get { return "Change sharing"; }
		}

		public override void Deserialize(IDictionary<string, object> properties) {

			base.Deserialize(properties);

			// Older saved jobs store a boolean "enableLinkSharing" rather than "shareType"; true
			// maps to ShareLink, false to NoShare.
			if (properties.ContainsKey("enableLinkSharing")) {
				shareType = (bool)properties["enableLinkSharing"] 
					? ShareType.ShareLink : ShareType.NoShare;
			} else if (properties.ContainsKey("shareType")) {
				shareType = (ShareType)Enum.Parse(typeof(ShareType), (string)properties["shareType"]);
			}
		}

		public override void Serialize(IDictionary<string, object> properties) {

			base.Serialize(properties);
			// Only the share type is persisted; the password and new expiry date are not written,
			// so a reloaded job runs without them.
			properties["shareType"] = shareType.ToString();
		}

		#endregion
		
		#region IJob

		public override IEnumerable<bool> Run() {

			// Fails before any status change, so the file is not left marked ChangingSharing.
			if (!host.SupportsPasswordSharing && shareType == ShareType.SharePassword) {
				throw new NotSupportedException("Password-protected sharing is not supported by the server.");
			}

			CheckFileStatus(SharedFileStatus.ChangingSharing, SharedFileStatus.Stored);
			host.SetFileStatus(RemoteFile, SharedFileStatus.ChangingSharing);
			var sharedFile = host.GetSharedFile(RemoteFile);
			var oldShareType = sharedFile.ShareType;

			// The second argument enables sharing for every share type except NoShare.
			var args = new List<object> { RemoteFile, shareType != ShareType.NoShare };
			DateTime? expiryTime = default(DateTime?);

			// Extra arguments are sent only when the password mode is involved or a new expiry was
			// requested; otherwise the call carries just the file and the flag.
			if (oldShareType == ShareType.SharePassword || shareType == ShareType.SharePassword || newExpiryDate.HasValue) {
				// when moving from SharePassword to ShareLink, we must specify a duration for the 
				// second tier link; if the current expiry is in the future, we use it, otherwise use the server default for link duration
				expiryTime = sharedFile.ExpiryDateUTC > host.ServerUtcNow
					? sharedFile.ExpiryDateUTC
					: host.GetDefaultExpiryTime();
				args.Add(expiryTime);
				if (oldShareType == ShareType.SharePassword || shareType == ShareType.SharePassword) {
					// then we are heading to/from SharePassword, so we need flag as app and password
					args.Add(true);
					args.Add(password);
				}
			}
			
			BeginInvokeCommand("ChangeSharing", args.ToArray());
			JobStatus = "Sent command";
			yield return true;

			try {
				string response = EndInvokeCommand(); // deserialize response
				// The reply is a single file object, wrapped in an array so the shared list
				// deserializer can read it; false passed to UpdateFileList marks this as a partial
				// update.
				var t = new EnterpriseDT.Util.Json.JsonArray();
				t.Add((EnterpriseDT.Util.Json.JsonObject)EnterpriseDT.Util.Json.JsonRpc.Unmarshall(response));
				List<ShareFileInfo> sharedFiles = DeserializeFileList(t);
				host.UpdateFileList(sharedFiles, false);
				JobStatus = "Received reply";

			    host.SetFileStatus(RemoteFile, SharedFileStatus.Stored);
				host.SetFileSharing(RemoteFile, shareType, expiryTime);
				host.FinishJob(this);

				// sharedFile was fetched before the change, so this tests whether the file was
				// shared before the command ran.
				if (sharedFile.IsCurrentlyShared) {
					// then from an end user point of view, the event is equivalent to revoking
					// then sharing again with the new parameters;
					// make sure the user wants to send the new link...
					Launcher.Program.MainApplication.NotifyShareLink(sharedFile);
				}

			} catch (EnterpriseDT.Util.Json.JsonRpcRemoteException ex) {
				host.HandleRemoteException(ex);
			}
		}

		#endregion
	}
}
