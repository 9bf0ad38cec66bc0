/*
 * Changes the expiry date of a stored shared file on the server in two steps. It marks the file as
 * changing and sends a ChangeSharing command with the new expiry. When resumed, it reads the reply
 * and returns the file to the stored state.
 */
using EnterpriseDT.Util.Debug;
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Net.ObroVo {

	public class ChangeExpiryJob : FileJob {

		private DateTime expiryDate;

		public ChangeExpiryJob(Host host) : base(host) {
		}

		public ChangeExpiryJob(Host host, string remoteFile, DateTime expiryDate) : base(host, remoteFile) {
			this.expiryDate = expiryDate;
		}

		#region Job

		public override string MessageDescription {
			get { return "Change share expiry"; }
		}

		public override void Deserialize(IDictionary<string, object> properties) {
			base.Deserialize(properties);
			expiryDate = DateTime.Parse((string)properties["expiryDate"]);
		}

		public override void Serialize(IDictionary<string, object> properties) {
			base.Serialize(properties);
			// Written as local time in a fixed format with no zone, which DateTime.Parse in
			// Deserialize reads back.
			properties["expiryDate"] = expiryDate.ToString("yyyy-MM-dd HH:mm:ss");
		}
		#endregion

		#region IJob

		public override IEnumerable<bool> Run() {

			CheckFileStatus(SharedFileStatus.ChangingExpiry, SharedFileStatus.Stored);
			host.SetFileStatus(RemoteFile, SharedFileStatus.ChangingExpiry);

			// Sharing stays enabled (true), and the expiry is converted to UTC only here.
			BeginInvokeCommand("ChangeSharing", new object[] { RemoteFile, true, expiryDate.ToUniversalTime() });
			JobStatus = "Sent command";
			yield return true;

			try {
				string response = EndInvokeCommand(); // deserialize response
				object result = EnterpriseDT.Util.Json.JsonRpc.Unmarshall(response);
				JobStatus = "Received reply";

			    host.SetFileStatus(RemoteFile, SharedFileStatus.Stored);
				host.FinishJob(this);

			} catch (EnterpriseDT.Util.Json.JsonRpcRemoteException ex) {
				host.HandleRemoteException(ex);
			}
		}


		#endregion
	}
}
