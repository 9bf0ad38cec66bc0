/*
 * Estimates how far the server clock is from the local one. It asks the server for its UTC time,
 * then on resumption shifts the reply by half the measured round trip and stores the difference
 * from local UTC on the host.
 */
using EnterpriseDT.Util.Json;
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Net.ObroVo {

	public class GetServerTimeJob : Job {

		public GetServerTimeJob(Host host) : base(false, host) {
		}

		#region Job

		public override string MessageDescription {
			get { return "Get server time"; }
		}

		public override void Serialize(IDictionary<string,object> properties) {
		}

		public override void Deserialize(IDictionary<string, object> properties) {
		}
		#endregion

		#region ServerJob

		public override IEnumerable<bool> Run() {

			var clientStartTime = DateTime.Now;
			BeginInvokeCommand("GetServerTime");
			JobStatus = "Requested server time";
			yield return true;

			try {
				host.ServerTimeOffset = TimeSpan.Zero;
				// Measured when the job resumes, so it includes any wait before this point. For
				// example, 400 ms elapsed turns a reply of 12:00:00 into 12:00:00.2, and local UTC
				// 12:00:05.2 then gives an offset of -5 s.
				var elapsed = DateTime.Now - clientStartTime;
				string response = EndInvokeCommand(); // deserialize response
				JobStatus = "Received server time";

				var serverUtc = (string) JsonRpc.Unmarshall(response);
				var serverUtcTime = DateTime.Parse(serverUtc);
				serverUtcTime = serverUtcTime.AddMilliseconds(elapsed.TotalMilliseconds / 2);
				// we just want the offset, ignoring time zone - level of accuracy
				// only need to be hours/days for expiry to work right
				host.ServerTimeOffset = serverUtcTime - DateTime.UtcNow;
				host.FinishJob(this);

			} catch (JsonRpcRemoteException ex) {
				host.HandleRemoteException(ex);
			}
		}
		#endregion
	}
}
