/*
 * Collects the outcome of a synchronization: the remote directories found by walking an FTPFile
 * tree and, for each recorded file pair, its action, success flag and exception. Record appends
 * the pair to an ordered list and writes three hashtables keyed by that pair. The exceptions table
 * also holds directory-path keys. Counts and the report text are recomputed from the list on every
 * call.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Contains detailed information about the results of a synchronization.
	/// </summary> 
	public class FTPSyncResults
	{
		/// <summary>
		/// Lock object, used only by Record.
		/// </summary>
		private object changingResults;
		private ArrayList remoteDirectories;
		private ArrayList pairList;
		private Hashtable actions;
		private Hashtable succeeded;
		private Hashtable exceptions;

		public FTPSyncResults()
		{
			changingResults = new object();
			pairList = new ArrayList();
			actions = new Hashtable();
			succeeded = new Hashtable();
			exceptions = new Hashtable();
			remoteDirectories = new ArrayList();
		}

		/// <summary>
		/// Walks the tree depth-first and adds a directory path for each entry whose Children is
		/// non-null, before its descendants. For example, with dir "/a" and a child "b" that has
		/// Children, it adds Combine("/a", "b") and then recurses into b's children. A matching key
		/// in remoteExceptions is copied into exceptions under the same path.
		/// </summary>
		internal void AddRemoteDirectories(
			FTPFile[] files, 
			string dir, 
			Hashtable remoteExceptions)
		{
			string remoteDir;
			foreach (FTPFile file in files)
			{
				if (file.Children != null)
				{
					remoteDir = EnterpriseDT.Util.PathUtil.Combine(dir, file.Name);
					if (remoteExceptions.ContainsKey(remoteDir))
					{
						exceptions[remoteDir] = remoteExceptions[remoteDir];
					}
					remoteDirectories.Add(remoteDir);
                    AddRemoteDirectories(file.Children, remoteDir, remoteExceptions);
				}
			}
		}

		internal void Record(
			FTPFileSyncPair pair, 
			FTPSyncFileAction action, 
			bool success, 
			Exception ex
			)
		{
			// Recording the same pair twice adds it twice to the list but overwrites its hashtable
			// entries, so TotalCount counts it twice while both copies report the latest outcome.
			lock(changingResults)
			{
				pairList.Add(pair);
				actions[pair] = action;
				succeeded[pair] = success;
				exceptions[pair] = ex;
			}
		}

		/// <summary>
		/// Empties the pair list, actions, succeeded and remote directories, but keeps the entries
		/// in exceptions.
		/// </summary>
		internal void Clear()
		{
			this.pairList.Clear();
			this.actions.Clear();
			this.succeeded.Clear();
			this.remoteDirectories.Clear();
		}

		public string[] RemoteDirectories
		{
			get { return (string[]) this.remoteDirectories.ToArray(typeof(string)); }
		}

		public FTPFileSyncPair[] FilePairs
		{
			get { return (FTPFileSyncPair[]) this.pairList.ToArray(typeof(FTPFileSyncPair)); }
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a pair never passed to Record.
		/// </summary>
		public FTPSyncFileAction GetFileAction(FTPFileSyncPair filePair)
		{
			if (!actions.ContainsKey(filePair))
			{
				throw new ArgumentOutOfRangeException("No such file-pair: " + filePair.RelativePath);
			}
			return (FTPSyncFileAction) actions[filePair];
		}

		/// <summary>
		/// Membership is checked in actions, which Record fills together with succeeded.
		/// </summary>
		public bool GetActionSucceeded(FTPFileSyncPair filePair)
		{
			if (!actions.ContainsKey(filePair))
			{
				throw new ArgumentOutOfRangeException("No such file-pair: " + filePair.RelativePath);
			}
			return (bool) succeeded[filePair];
		}

		/// <summary>
		/// Returns null for an unknown pair and for a pair recorded with no exception. The string
		/// overload reads the directory entries copied in by AddRemoteDirectories.
		/// </summary>
		public Exception GetException(FTPFileSyncPair filePair)
		{
			return (Exception) exceptions[filePair];
		}

		public Exception GetException(string directory)
		{
			return (Exception) exceptions[directory];
		}

		public int TotalCount
		{
			get { return this.pairList.Count; }
		}

		/// <summary>
		/// SuccessCount plus FailureCount always equals TotalCount, since both walk the same list.
		/// </summary>
		public int SuccessCount
		{
			get
			{
				int count = 0;
				foreach (FTPFileSyncPair filePair in pairList)
				{
					if (GetActionSucceeded(filePair))
					{
						count ++;
					}
				}
				return count;
			}
		}

		public int FailureCount
		{
			get
			{
				int count = 0;
				foreach (FTPFileSyncPair filePair in pairList)
				{
					if (!GetActionSucceeded(filePair))
					{
						count ++;
					}
				}
				return count;
			}
		}

		public override string ToString()
		{
			return ToString(false);
		}

		/// <summary>
		/// The counts always appear. Verbose output adds one line per directory ("OK" or the
		/// exception message) and one per pair, successes first and then failures, in recording
		/// order.
		/// </summary>
		public string ToString(bool verbose)
		{
			StringBuilder buf = new StringBuilder();
			buf.AppendFormat(CultureInfo.InvariantCulture, "Remote directories: {0}\n", this.remoteDirectories.Count);
			if (verbose)
			{
				foreach (string dir in this.remoteDirectories)
				{
					Exception ex = GetException(dir);
					buf.AppendFormat(
						CultureInfo.InvariantCulture, 
						"  {0}: {1}\n", 
						dir, 
						ex == null ? "OK" : ex.Message
						);
				}
			}
			buf.AppendFormat(CultureInfo.InvariantCulture, "Total files: {0}\n", TotalCount);
			buf.AppendFormat(CultureInfo.InvariantCulture, "Successes:   {0}\n", SuccessCount);
			if (verbose)
			{
				foreach (FTPFileSyncPair filePair in this.FilePairs)
				{
					if (GetActionSucceeded(filePair))
					{
						buf.AppendFormat(
							CultureInfo.InvariantCulture, 
							"  {0}: {1} OK\n", 
							filePair.RelativePath, 
							GetFileAction(filePair)
							);
					}
				}
			}
			buf.AppendFormat(CultureInfo.InvariantCulture, "Failures:    {0}\n", FailureCount);
			if (verbose)
			{
				foreach (FTPFileSyncPair filePair in this.FilePairs)
				{
					if (!GetActionSucceeded(filePair))
					{
						buf.AppendFormat(
							CultureInfo.InvariantCulture, 
							"  {0}: {1} {2}\n", 
							filePair.RelativePath, 
							GetFileAction(filePair),
							GetException(filePair)
							);
					}
				}
			}
			return buf.ToString();
		}
	}
}
