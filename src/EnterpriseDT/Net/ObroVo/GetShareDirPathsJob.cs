/*
 * Fetches the global share directory path and the user's share directory from the server and
 * stores both on the host. It then finishes and starts loading the shared file list, so that
 * request is made only after the paths are stored.
 */
using System.Collections.Generic;
using EnterpriseDT.Util.Json;

namespace EnterpriseDT.Net.ObroVo {

	public class GetShareDirPathsJob : Job {

		public GetShareDirPathsJob(Host host) : base(false, host) {
		}

		#region Job

		public override string MessageDescription {
			get { return "Get share directory"; }
		}

		public override void Serialize(IDictionary<string,object> properties) {
		}

		public override void Deserialize(IDictionary<string, object> properties) {
		}
		#endregion

		#region Job

		public override IEnumerable<bool> Run() {

			BeginInvokeCommand("GetShareDirectoryPaths");
			JobStatus = "Requested share directory path";
			yield return true;

			try {
				string response = EndInvokeCommand(); // deserialize response
				JobStatus = "Received share directory paths";

				JsonObject t = (JsonObject)JsonRpc.Unmarshall(response);
				host.GlobalShareDirPath = (string)t["globalShareDirectoryPath"];
				host.UserShareDirName = (string)t["userShareDirectoryPath"];
				host.FinishJob(this);

				// Called after FinishJob, so this job is already finished when the next request
				// starts.
				host.BeginGetSharedFiles();

			} catch (JsonRpcRemoteException ex) {
				host.HandleRemoteException(ex);
			}
		}
		#endregion
	}
}
