#region Using namespaces

using System;
using System.Collections.Generic;
using System.Net.Sockets;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;

#endregion

namespace EnterpriseDT.Net.ObroVo
{
	/// <summary>
	/// A job that affects a certain file.
	/// </summary>
	public abstract class FileJob: Job
	{
		private string remoteFile;

		/// <summary>
		/// Default constructor. Subclasses can serialize themselves.
		/// </summary>
		/// <param name="host"></param>
		public FileJob(Host host): base(true, host)
		{
		}

		/// <summary>
		/// Constructor. Intended for constructing fresh jobs.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="remoteFile"></param>
		public FileJob(Host host, string remoteFile): this(host)
		{
			this.remoteFile = remoteFile;
		}

		/// <summary>
		/// Deserialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public override void Deserialize(IDictionary<string, object> properties)
		{
			remoteFile = (string)properties["remoteFile"];
		}

		/// <summary>
		/// Serialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public override void Serialize(IDictionary<string, object> properties)
		{
			properties["remoteFile"] = remoteFile;
		}

		/// <summary>
		/// Gets the remote file associated with this job.
		/// </summary>
		public string RemoteFile
		{
			get { return remoteFile; }
		}

		/// <summary>
		/// Throw an exception if this file job has an illegal filename.
		/// </summary>
		protected void CheckFilename()
		{
			// Case-insensitive match against the server's index file name, so INDEX.JSON is
			// rejected too.
			if (remoteFile.ToUpper() == "index.json".ToUpper())
				throw new Exception("Cannot transfer or modify index file");
		}

		/// <summary>
		/// Throw an exception unless the shared file is in one of the given statuses.
		/// </summary>
		protected void CheckFileStatus(params SharedFileStatus[] validStatuses)
		{
			// Fails if the host has no entry for this file, not only if the status is wrong.
			CheckFileStatus(host.GetSharedFile(RemoteFile), validStatuses);
		}

		/// <summary>
		/// Assert that the given shared file is in one of the given statuses.
		/// </summary>
		/// <param name="file"></param>
		/// <param name="validStatuses"></param>
		protected void CheckFileStatus(SharedFile file, params SharedFileStatus[] validStatuses)
		{
			if (file == null)
			{
				// A missing entry is reported as an internal error and finishes the job without
				// retry.
				throw new ReportableException("Internal error: {0} not found", RemoteFile);
			}
			// An empty status list always throws, since no status can match.
			foreach (SharedFileStatus status in validStatuses)
			{
				if (status == file.FileStatus)
					return;
			}
			throw new ReportableException("Internal error: {0} has invalid state {1}", RemoteFile, file.FileStatus);
		}

		/// <summary>
		/// Gets a string representing the job.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return base.ToString() + " - " + remoteFile;
		}
	}
}
