/*
 * Polls the server for the list of shared files. Each run sends ListShares, hands the parsed array
 * to the host, reads the host's store the first time, and reschedules itself after pollingRateSecs
 * unless cancelled. SFTP errors with reply code 4 reach the host as a shortened message, and other
 * SFTP errors propagate.
 */
using System;
using System.Collections.Generic;

using EnterpriseDT.Util.Json;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;

namespace EnterpriseDT.Net.ObroVo {

	public class ListFilesJob : Job {

		private int pollingRateSecs;

		public ListFilesJob(Host host, int pollingRateSecs) : base(false, host) {
			this.pollingRateSecs = pollingRateSecs;
		}

		/// <summary>
		/// Takes effect at the next reschedule, since Retry reads the field only after a listing
		/// succeeds.
		/// </summary>
		public int PollingRateSecs {
			set { this.pollingRateSecs = value; }
		}

		#region Job

		public override string MessageDescription {
			get { return "List shared files";  }
		}

		public override void Deserialize(IDictionary<string,object> properties) {
		}

		public override void Serialize(IDictionary<string,object> properties) {
		}
		#endregion
	
		#region IJob

		public override IEnumerable<bool> Run() {

			host.IsListingFiles = true;
			BeginInvokeCommand("ListShares");
			JobStatus = "Requested listing";
			yield return true;

			try {
				string response = EndInvokeCommand(); // deserialize response
				JobStatus = "Received listing";

				JsonArray t = (JsonArray)JsonRpc.Unmarshall(response);
				List<ShareFileInfo> sharedFiles = DeserializeFileList(t);
				host.UpdateFileList(sharedFiles, true);

				if (!host.HasReadStore) {
					try {
						this.host.ReadStore();
					} catch (System.Runtime.Serialization.SerializationException ex) {
						// A store that fails to deserialize is logged and skipped, so polling
						// still continues.
						log.Error(ex);
					}
				}

				if (!IsCancelled) {
					// schedule next listing
					Retry(pollingRateSecs * 1000);
				}

			} catch (SFTPException ex) {

				if (ex.ReplyCode == 4) {
					// We're being polled, so just report it; remove site name etc

					string msg = ex.Message.Contains(":") 
						? ex.Message.Substring(ex.Message.IndexOf(":") + 1).Trim() : ex.Message;

					// For example, "site: Connection lost (code=4)" becomes "Connection lost
					// (code=4)" and then "Connection lost".
					msg = msg.Contains(" (code=") ? msg.Substring(0, msg.IndexOf(" (code=")).Trim() : msg;

					host.ReportServerError(msg);

				} else {
					throw;
				}

			} catch (JsonRpcRemoteException ex) {
				host.HandleRemoteException(ex);
			}
		}


		#endregion
	}
}
