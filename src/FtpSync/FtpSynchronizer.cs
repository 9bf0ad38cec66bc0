/*
 * Compares a local directory tree with a remote FTP directory and uploads, downloads or deletes
 * files so that one side follows the other, as set by a rules object. BeginSynchronize checks its
 * arguments, builds a SyncTask and queues a SyncStarter. The starter either goes straight to
 * synchronizing or checks and lists the remote directory asynchronously, and the listing is then
 * handed to a SynchronizeWorker on the thread pool. Synchronize pairs local and remote entries by
 * relative path, picks an action for each pair, creates the directories it needs and starts
 * asynchronous operations. Those operations raise and lower the task's TransferCounter, and when
 * it drops to zero OnTransfersCompleted reports the results and FinishTask completes the task and
 * releases the semaphore. Cancel and the transfer callbacks share the cancelled flag, guarded by
 * cancelLock, and ActiveTransfers, guarded by its SyncRoot.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using Synchronization.Counting;

namespace FtpSync
{
	internal partial class FtpSynchronizer
	{
		/// <summary>
		/// Carries the task, its owner and the rules onto a thread-pool thread and begins the sync
		/// there, so BeginSynchronize returns without waiting on the network.
		/// </summary>
		private sealed class SyncStarter
		{
			public SyncTask Task;

			public FtpSynchronizer synchronizer;

			public FTPSyncRules Rules;

			public void Run(object state)
			{
				try
				{
					Logger.SetTag(synchronizer.GetLogTag());
					// Paired with the Release in FinishTask, which runs when the task is
					// completed.
					synchronizer.semaphore.Wait(0);
					// An upload with TransferAlways sends every local file whatever the server
					// holds, so the listing is skipped. With an empty remote list no pair has a
					// remote file, so every local file gets Upload and nothing remote can be
					// picked for deletion.
					if (Rules.Direction == TransferDirection.UPLOAD && Rules.TransferAlways)
					{
						synchronizer.StartSynchronize(Task, new FTPFile[0]);
					}
					else
					{
						// Otherwise the flow continues in OnDirectoryExists, with the task passed
						// along as the async state.
						synchronizer.connection.BeginDirectoryExists(Task.ServerDirectory, synchronizer.OnDirectoryExists, Task);
					}
				}
				catch (Exception error)
				{
					// The task fails and completes, which releases the semaphore for the next sync.
					synchronizer.log.Error(error);
					synchronizer.connection.TaskProcessor.ReportError(Task, error);
					synchronizer.FinishTask(Task, synchronizer.connection);
				}
				finally
				{
					Logger.ClearTag();
				}
			}
		}

		/// <summary>
		/// Runs Synchronize on a thread-pool thread so the network callback that queued it can
		/// return. Synchronize reports its own failures to the task, so the catch here only logs
		/// what escapes it.
		/// </summary>
		private sealed class SynchronizeWorker
		{
			public FtpSynchronizer synchronizer;

			public SyncTask Task;

			public FTPFile[] RemoteFiles;

			public void Run(object state)
			{
				try
				{
					Logger.SetTag(synchronizer.GetLogTag());
					synchronizer.Synchronize(Task, RemoteFiles);
				}
				catch (Exception error)
				{
					synchronizer.log.Error(error);
				}
				finally
				{
					Logger.ClearTag();
				}
			}
		}

		private partial class SyncTask : FTPTask
		{
			public FTPSyncRules Rules;

			public string LocalDirectory;

			public string ServerDirectory;

			public TransferCounter Counter;

			public FTPSyncResults Results;

			/// <summary>
			/// Passed to BeginGetFileInfos only when StopOnError is off, then handed to
			/// Results.AddRemoteDirectories together with the listing.
			/// </summary>
			public Hashtable RemoteListingState = new Hashtable();

			/// <summary>
			/// Blocks until the task has completed and then returns the results built up during the
			/// run. SetResult ignores its argument because the results are written straight into
			/// Results.
			/// </summary>
			internal override object GetResult()
			{
				WaitForCompletion();
				return Results;
			}

			internal override void SetResult(object result)
			{
			}
		}

		/// <summary>
		/// Counts the operations in flight for one task and calls the callback, with the task as
		/// its argument, whenever the active count drops back to zero. Errors are kept per path,
		/// and a later error for the same path replaces the earlier one.
		/// </summary>
		private class TransferCounter
		{
			private Logger logger;

			private int activeCount;

			private int totalCount;

			private AsyncCallback callback;

			private SyncTask task;

			private Hashtable errors;

			/// <summary>
			/// Guards the two counts; RecordError and the getters do not take it.
			/// </summary>
			protected object LockObject;

			public TransferCounter(AsyncCallback callback, SyncTask task)
			{
				logger = Logger.GetLogger("TransferCounter");
				errors = new Hashtable();
				LockObject = new object();
				this.callback = callback;
				this.task = task;
			}

			public void Increment()
			{
				lock (LockObject)
				{
					activeCount++;
					totalCount++;
					logger.Log(Level.ALL, "TransferCounter incremented to {0}", activeCount);
				}
			}

			public void Decrement()
			{
				lock (LockObject)
				{
					activeCount--;
					logger.Log(Level.ALL, "TransferCounter decremented to {0}", activeCount);
					// Example: SynchronizeFiles takes a hold (1), two downloads start (3), both
					// finish (1), and the hold is released (0), so the callback fires once, at the
					// end.
					if (activeCount == 0 && callback != null)
					{
						logger.Log(Level.ALL, "Invoking callback");
						callback(task);
					}
				}
			}

			public void RecordError(string path, Exception error)
			{
				errors[path] = error;
			}

			/// <summary>
			/// Counts every Increment, including the hold SynchronizeFiles takes, so after one run
			/// it is one more than the number of operations that were started.
			/// </summary>
			public int GetTotal()
			{
				return totalCount;
			}

			public Hashtable GetErrors()
			{
				return errors;
			}
		}

		/// <summary>
		/// The async state for each transfer, which lets a callback record its outcome against the
		/// right pair and action.
		/// </summary>
		private class TransferState
		{
			public SyncTask Task;

			public FTPFileSyncPair FilePair;

			public FTPSyncFileAction Action;

			public TransferState(SyncTask task, FTPFileSyncPair filePair, FTPSyncFileAction action)
			{
				Task = task;
				FilePair = filePair;
				Action = action;
			}
		}

		private Logger log;

		/// <summary>
		/// The transfer callbacks call their End methods on this field, while the other paths use
		/// the connection held by the task.
		/// </summary>
		private ExFTPConnection connection;

		/// <summary>
		/// Set by Cancel and reset by BeginSynchronize. MatchDirectories checks it between pairs,
		/// and OnTransfersCompleted passes it on to OnSynchronized.
		/// </summary>
		private bool cancelled;

		private object cancelLock;

		/// <summary>
		/// Async results of the operations in flight: each is added after its Begin call, removed
		/// by its callback, or cleared and cancelled by CancelTransfers. Every access here locks
		/// SyncRoot.
		/// </summary>
		public ArrayList ActiveTransfers;

		/// <summary>
		/// Created with a count of one and shared by every sync that this instance starts.
		/// </summary>
		private CountingSemaphore semaphore;

		private ILogTag logTag;

		public FtpSynchronizer(ExFTPConnection connection, ILogTag logTag)
		{
			log = Logger.GetLogger("FTPSynchronizer");
			cancelLock = new object();
			ActiveTransfers = new ArrayList();
			semaphore = new CountingSemaphore(1);
			this.connection = connection;
			this.logTag = logTag;
		}

		public ILogTag GetLogTag()
		{
			return logTag;
		}

		public void SetLogTag(ILogTag tag)
		{
			logTag = tag;
		}

		/// <summary>
		/// Validates its arguments and throws ArgumentNullException on the caller's thread before
		/// any work is queued. Relative directories are resolved against the connection's current
		/// local and server directories. The task returned is the IAsyncResult to pass to
		/// EndSynchronize.
		/// </summary>
		public IAsyncResult BeginSynchronize(FTPSyncRules rules, string localDirectory, string serverDirectory, AsyncCallback callback, object state)
		{
			SyncStarter starter = new SyncStarter();
			starter.Rules = rules;
			starter.synchronizer = this;
			log.Info("Synchronize " + localDirectory + " with " + serverDirectory);
			if (starter.Rules.FilterType == FTPFilterType.Callback && starter.Rules.FilterCallback == null)
			{
				throw new ArgumentNullException("SyncRules.FilterCallback");
			}
			if (localDirectory == null)
			{
				throw new ArgumentNullException("localDirectory");
			}
			if (serverDirectory == null)
			{
				throw new ArgumentNullException("serverDirectory");
			}
			// Clears any earlier Cancel, so a cancellation from a previous run does not stop this
			// one.
			cancelled = false;
			starter.Task = new SyncTask(this, connection, callback, state, MethodIdentifier.Synchronize, new object[3]
			{
				starter.Rules,
				localDirectory,
				serverDirectory
			});
			starter.Task.Rules = starter.Rules;
			starter.Task.LocalDirectory = ResolveLocalDirectory(connection.LocalDirectory, localDirectory);
			starter.Task.ServerDirectory = ResolveServerDirectory(connection.ServerDirectory, serverDirectory);
			log.Debug("Local directory: " + starter.Task.LocalDirectory + ", Server directory: " + starter.Task.ServerDirectory);
			starter.Task.Results = new FTPSyncResults();
			// The counter calls OnTransfersCompleted with this task once its active count returns
			// to zero.
			starter.Task.Counter = new TransferCounter(OnTransfersCompleted, starter.Task);
			ThreadPool.QueueUserWorkItem(starter.Run);
			return starter.Task;
		}

		/// <summary>
		/// Checks that the async result came from a Synchronize call, then blocks in GetResult
		/// until the task is done.
		/// </summary>
		public FTPSyncResults EndSynchronize(IAsyncResult asyncResult)
		{
			connection.CheckAsyncResult(asyncResult, MethodIdentifier.Synchronize);
			return (FTPSyncResults)((FTPTask)asyncResult).GetResult();
		}

		[MethodIdentifier(MethodIdentifier.Synchronize, typeof(FTPSyncRules), typeof(string), typeof(string))]
		public FTPSyncResults Synchronize(FTPSyncRules rules, string localDirectory, string serverDirectory)
		{
			return EndSynchronize(BeginSynchronize(rules, localDirectory, serverDirectory, null, null));
		}

		/// <summary>
		/// Setting the flag under cancelLock stops MatchDirectories at its next pair, and
		/// CancelTransfers stops the operations already running.
		/// </summary>
		public void Cancel()
		{
			lock (cancelLock)
			{
				cancelled = true;
				CancelTransfers();
			}
		}

		private void CancelTransfers()
		{
			if (ActiveTransfers != null)
			{
				lock (ActiveTransfers.SyncRoot)
				{
					log.Debug("Cancelling {0} tasks", ActiveTransfers.Count);
					// Takes a snapshot and clears the list before cancelling, so a callback that
					// removes its own entry finds nothing left. Each task is cancelled even if an
					// earlier one throws.
					FTPTask[] tasks = (FTPTask[])ActiveTransfers.ToArray(typeof(FTPTask));
					ActiveTransfers.Clear();
					foreach (FTPTask task in tasks)
					{
						try
						{
							task.Cancel();
						}
						catch (Exception error)
						{
							log.Error(error);
						}
					}
					log.Debug("All tasks cancelled");
				}
			}
		}

		private void OnDirectoryExists(IAsyncResult result)
		{
			Logger.SetTag(logTag);
			SyncTask syncTask = (SyncTask)result.AsyncState;
			ExFTPConnection exFTPConnection = syncTask.Connection;
			try
			{
				bool exists = exFTPConnection.EndDirectoryExists(result);
				if (exists)
				{
					log.Debug("Remote directory exists - get listing");
					// When FilterOnServer is off, the server lists everything and PassesFilter
					// applies the rules locally instead.
					string fileNameFilter = (!syncTask.Rules.FilterOnServer) ? null : syncTask.Rules.FileNameFilter;
					if (syncTask.Rules.StopOnError)
					{
						exFTPConnection.BeginGetFileInfos(syncTask.ServerDirectory, fileNameFilter, syncTask.Rules.IncludeSubdirectories, OnGetFileInfos, syncTask);
					}
					else
					{
						exFTPConnection.BeginGetFileInfos(syncTask.ServerDirectory, fileNameFilter, syncTask.Rules.IncludeSubdirectories, syncTask.RemoteListingState, OnGetFileInfos, syncTask);
					}
				}
				else
				{
					log.Debug("Remote directory does not exist");
					// A missing remote directory counts as an empty listing, so every local entry
					// becomes a pair with no remote file.
					StartSynchronize(syncTask, new FTPFile[0]);
				}
			}
			catch (Exception ex)
			{
				try
				{
					// Any failure cancels the sync, reports the error on the task and finishes it,
					// which releases the semaphore. An error raised while doing that is only
					// logged.
					Cancel();
					exFTPConnection.TaskProcessor.ReportError(syncTask, ex);
					FinishTask(syncTask, exFTPConnection);
				}
				catch (Exception error)
				{
					log.Error(error);
				}
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Completes the task in the connection's task processor first, and only then frees the
		/// semaphore for the next sync.
		/// </summary>
		private void FinishTask(SyncTask syncTask, ExFTPConnection ftpConnection)
		{
			ftpConnection.TaskProcessor.CompleteTask(syncTask, ftpConnection);
			semaphore.Release();
		}

		private void OnGetFileInfos(IAsyncResult result)
		{
			try
			{
				Logger.SetTag(logTag);
				SyncTask syncTask = (SyncTask)result.AsyncState;
				ExFTPConnection exFTPConnection = syncTask.Connection;
				try
				{
					FTPFile[] remoteFiles = syncTask.Connection.EndGetFileInfos(result);
					log.Debug("OnGetFileInfos: " + remoteFiles.Length + " remote files");
					// Records the remote directories from the listing in the results before the
					// files are compared.
					syncTask.Results.AddRemoteDirectories(remoteFiles, syncTask.ServerDirectory, syncTask.RemoteListingState);
					StartSynchronize(syncTask, remoteFiles);
				}
				catch (Exception ex)
				{
					try
					{
						Cancel();
						exFTPConnection.TaskProcessor.ReportError(syncTask, ex);
						FinishTask(syncTask, exFTPConnection);
					}
					catch (Exception error)
					{
						log.Error(error);
					}
				}
			}
			catch (Exception error)
			{
				log.Error(error);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Moves the rest of the work onto a pool thread so the thread that ran the listing
		/// callback is freed.
		/// </summary>
		private void StartSynchronize(SyncTask syncTask, FTPFile[] remoteFiles)
		{
			SynchronizeWorker worker = new SynchronizeWorker();
			worker.Task = syncTask;
			worker.RemoteFiles = remoteFiles;
			worker.synchronizer = this;
			ThreadPool.QueueUserWorkItem(worker.Run);
		}

		/// <summary>
		/// Lists the local side, pairs it with the remote listing and decides on the actions. The
		/// OnSynchronizing handler can veto the run. When the run goes ahead, the task is finished
		/// later by the counter callback, not here.
		/// </summary>
		private void Synchronize(SyncTask syncTask, FTPFile[] remoteFiles)
		{
			log.Debug("Synchronize() - entry");
			ExFTPConnection exFTPConnection = syncTask.Connection;
			try
			{
				ArrayList pairs = new ArrayList();
				ArrayList remoteDirs = new ArrayList();
				FTPFile[] localFiles = GetLocalFileListing(exFTPConnection, syncTask.LocalDirectory, syncTask.Rules.IncludeSubdirectories);
				Hashtable actions = MatchDirectories(syncTask, localFiles, remoteFiles, pairs, remoteDirs);
				if (exFTPConnection.OnSynchronizing(syncTask.LocalDirectory, syncTask.ServerDirectory))
				{
					Hashtable failedDirs = new Hashtable();
					CreateDirectoryTree(exFTPConnection, syncTask, remoteDirs, actions, failedDirs);
					SynchronizeFiles(syncTask, pairs, actions, failedDirs);
				}
				else
				{
					// A vetoed run is reported as cancelled and finished at once, with no
					// directories created and no files moved.
					exFTPConnection.OnSynchronized(syncTask.LocalDirectory, syncTask.ServerDirectory, true, syncTask.Exception, syncTask.Results);
					FinishTask(syncTask, exFTPConnection);
				}
			}
			catch (Exception ex)
			{
				try
				{
					Cancel();
					exFTPConnection.TaskProcessor.ReportError(syncTask, ex);
					FinishTask(syncTask, exFTPConnection);
				}
				catch (Exception error)
				{
					log.Error(error);
				}
			}
			finally
			{
				log.Debug("Synchronize() - exit");
			}
		}

		private void OnTransfersCompleted(IAsyncResult result)
		{
			try
			{
				Logger.SetTag(logTag);
				// The counter passes the task itself as the result, so this cast recovers it.
				SyncTask syncTask = (SyncTask)result;
				ExFTPConnection exFTPConnection = syncTask.Connection;
				if (syncTask.Results.FailureCount > 0)
				{
					// Example: with 2 failures out of 5 recorded actions, the message reads "2 out
					// of 5 transfers failed", and the exception carries the full results.
					string message = $"{syncTask.Results.FailureCount} out of {syncTask.Results.TotalCount} transfers failed";
					syncTask.Exception = new FTPSyncException(message, syncTask.Results);
				}
				exFTPConnection.OnSynchronized(syncTask.LocalDirectory, syncTask.ServerDirectory, cancelled, syncTask.Exception, syncTask.Results);
				FinishTask(syncTask, exFTPConnection);
			}
			catch (Exception error)
			{
				log.Error(error);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Drops dot entries from the remote list, pairs both sides, then picks an action for each
		/// pair. A cancel seen between pairs throws, and the catch in Synchronize ends the task.
		/// </summary>
		private Hashtable MatchDirectories(SyncTask syncTask, FTPFile[] localFiles, FTPFile[] remoteFiles, ArrayList pairs, ArrayList remoteDirs)
		{
			log.Debug("MatchDirectories() - entry");
			if (remoteFiles.Length > 0)
			{
				remoteFiles = FilterDotDirectories(syncTask.Rules.IncludeSubdirectories, remoteFiles);
			}
			PairFiles(syncTask.LocalDirectory, localFiles, syncTask.ServerDirectory, remoteFiles, pairs, remoteDirs);
			Hashtable actions = new Hashtable();
			foreach (FTPFileSyncPair pair in pairs)
			{
				lock (cancelLock)
				{
					if (cancelled)
					{
						throw new FTPTransferCancelledException("Synchronize operation cancelled.", 0L);
					}
				}
				actions[pair] = GetSyncAction(syncTask.Rules, pair, syncTask.Connection.TimeIncludesSeconds);
			}
			log.Debug("MatchDirectories() - exit");
			return actions;
		}

		/// <summary>
		/// Maps each side by path relative to its base, then pairs the entries that share a key and
		/// adds the remote-only ones. Example: local "C:\data" becomes "C:\data\", so
		/// "C:\data\a\b.txt" maps to "a/b.txt". Remote "/srv" becomes "/srv/", so "/srv/a/b.txt"
		/// also maps to "a/b.txt", and the two form one pair.
		/// </summary>
		private void PairFiles(string localDir, FTPFile[] localFiles, string remoteDir, FTPFile[] remoteFiles, ArrayList pairs, ArrayList remoteDirs)
		{
			Hashtable localMap = new Hashtable();
			ArrayList localDirs = new ArrayList();
			// The local base must end with a separator before prefix stripping, otherwise the
			// stripped relative paths would start with a separator.
			if (!localDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				localDir += Path.DirectorySeparatorChar;
			}
			AddFiles(localDir, localFiles, localMap, localDirs);
			Hashtable remoteMap = new Hashtable();
			// The remote base gets a trailing slash for the same reason as the local one.
			remoteDir = AppendSlash(remoteDir);
			AddFiles(remoteDir, remoteFiles, remoteMap, remoteDirs);
			foreach (string key in localMap.Keys)
			{
				// The remote file is null when the server has no entry at that key. Removing the
				// key leaves only remote-only entries in the map for the next loop.
				pairs.Add(new FTPFileSyncPair(key, (FTPFile)localMap[key], (FTPFile)remoteMap[key]));
				remoteMap.Remove(key);
			}
			foreach (string key2 in remoteMap.Keys)
			{
				pairs.Add(new FTPFileSyncPair(key2, null, (FTPFile)remoteMap[key2]));
			}
			pairs.Sort();
			if (log.IsEnabledFor(Level.ALL))
			{
				log.Log(Level.ALL, "Pairs:");
				foreach (FTPFileSyncPair item in pairs)
				{
					log.Log(Level.ALL, "  {0}: {1} <-> {2}", item.RelativePath, (item.LocalFile == null) ? "(none)" : item.LocalFile.Path, (item.RemoteFile == null) ? "(none)" : item.RemoteFile.Path);
				}
			}
		}

		/// <summary>
		/// Walks the tree recursively, keying each entry by its path relative to baseDir, with
		/// backslashes turned into slashes. A path outside baseDir keeps its full text as the key.
		/// If two entries map to the same key, the later one wins. Directory paths are also
		/// collected in dirs.
		/// </summary>
		private void AddFiles(string baseDir, FTPFile[] files, Hashtable map, ArrayList dirs)
		{
			if (files != null)
			{
				foreach (FTPFile file in files)
				{
					string relativePath = file.Path;
					if (relativePath.StartsWith(baseDir))
					{
						relativePath = relativePath.Substring(baseDir.Length);
					}
					relativePath = relativePath.Replace("\\", "/");
					map[relativePath] = file;
					if (file.Dir)
					{
						// On the remote side this list seeds the directory cache that
						// CreateRemoteDirectory consults.
						dirs.Add(file.Path);
						AddFiles(baseDir, file.Children, map, dirs);
					}
				}
			}
		}

		/// <summary>
		/// Runs before any file operation starts. For downloads it creates the local parent
		/// directories, and for uploads it creates the remote directories. When StopOnError is off,
		/// a failure is recorded in failedDirs under its relative path instead of being thrown. The
		/// connection's server directory is restored in the finally block, even when a failure is
		/// thrown.
		/// </summary>
		private void CreateDirectoryTree(ExFTPConnection ftpConnection, SyncTask syncTask, ArrayList remoteDirs, Hashtable actions, Hashtable failedDirs)
		{
			log.Debug("CreateDirectoryTree - entry");
			string serverDirectory = ftpConnection.ServerDirectory;
			try
			{
				foreach (FTPFileSyncPair pair in actions.Keys)
				{
					FTPSyncFileAction action = (FTPSyncFileAction)actions[pair];
					switch (action)
					{
					case FTPSyncFileAction.Download:
					{
						string path = pair.RelativePath;
						try
						{
							// GetLocalPath throws for a relative path that resolves outside the
							// local directory, and that error is handled like a directory failure.
							path = GetLocalPath(syncTask.LocalDirectory, pair.RelativePath.Replace('/', Path.DirectorySeparatorChar));
							CreateLocalDirectory(Path.GetDirectoryName(path));
						}
						catch (Exception ex2)
						{
							if (syncTask.Rules.StopOnError)
							{
								throw;
							}
							log.Error("Error while creating {0}", ex2, path);
							failedDirs[pair.RelativePath] = ex2;
						}
						break;
					}
					case FTPSyncFileAction.Upload:
					{
						// ServerDirectory ends with a slash. Example: "/srv/" plus "a/b.txt" gives
						// remoteDir "/srv/a/" and relativeDir "a/". A top-level "x.txt" gives
						// "/srv/" and an empty relativeDir, because LastIndexOf returns -1.
						string remotePath = syncTask.ServerDirectory + pair.RelativePath;
						string remoteDir = (!pair.LocalFile.Dir) ? remotePath.Substring(0, remotePath.LastIndexOf("/") + 1) : remotePath;
						string relativeDir = (!pair.LocalFile.Dir) ? pair.RelativePath.Substring(0, pair.RelativePath.LastIndexOf("/") + 1) : pair.RelativePath;
						try
						{
							// No creation is attempted beneath a directory that has already
							// failed.
							if (FindFailedParent(relativeDir, failedDirs.Keys) == null)
							{
								CreateRemoteDirectory(ftpConnection, remoteDir, remoteDirs, failedDirs, syncTask.ServerDirectory);
							}
						}
						catch (Exception ex)
						{
							if (syncTask.Rules.StopOnError)
							{
								throw;
							}
							log.Error("Error while creating {0}", ex, relativeDir);
							failedDirs[relativeDir] = ex;
						}
						break;
					}
					}
				}
			}
			finally
			{
				ftpConnection.ServerDirectory = serverDirectory;
			}
			log.Debug("CreateDirectoryTree - exit");
		}

		/// <summary>
		/// Creates the missing ancestors first, through recursion, and then the directory itself.
		/// </summary>
		private void CreateLocalDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				CreateLocalDirectory(Path.GetDirectoryName(path));
				log.Debug("Creating local directory {0}", path);
				Directory.CreateDirectory(path);
			}
			else
			{
				log.Debug("Local directory {0} exists", path);
			}
		}

		/// <summary>
		/// Trims a trailing slash from both paths, leaving "/" as it is, and skips any path already
		/// in remoteDirs. Otherwise it creates the parents first. Example: root "/srv/" and dir
		/// "/srv/a/b/" become "/srv" and "/srv/a/b". The recursion reaches "/srv", which equals the
		/// root, and creates it if it is missing. Then "/srv/a" and "/srv/a/b" are checked and
		/// created if needed.
		/// </summary>
		private void CreateRemoteDirectory(ExFTPConnection ftpConnection, string dirPath, ArrayList remoteDirs, Hashtable failedDirs, string rootDir)
		{
			if (dirPath.Length > 1 && dirPath.EndsWith("/"))
			{
				dirPath = dirPath.Substring(0, dirPath.Length - 1);
			}
			if (rootDir.Length > 1 && rootDir.EndsWith("/"))
			{
				rootDir = rootDir.Substring(0, rootDir.Length - 1);
			}
			log.Debug("CreateRemoteDir(dirPath={0}, rootDir={1})", dirPath, rootDir);
			if (!remoteDirs.Contains(dirPath))
			{
				log.Debug("Remote dir {0} not cached", dirPath);
				if (dirPath == rootDir)
				{
					if (!ftpConnection.DirectoryExists(rootDir))
					{
						log.Debug("Creating remote base directory {0}", rootDir);
						ftpConnection.CreateDirectory(rootDir);
					}
				}
				else
				{
					// The recursion also stops at a path whose only slash is the leading one, such
					// as "/srv".
					if (dirPath.LastIndexOf("/") > 0)
					{
						string parentPath = dirPath.Substring(0, dirPath.LastIndexOf("/"));
						CreateRemoteDirectory(ftpConnection, parentPath, remoteDirs, failedDirs, rootDir);
					}
					if (!ftpConnection.DirectoryExists(dirPath))
					{
						log.Debug("Creating remote directory {0}", dirPath);
						ftpConnection.CreateDirectory(dirPath);
					}
				}
				// Each path that was checked or created is cached, so later pairs in the same
				// folder skip the server round trips.
				remoteDirs.Add(dirPath);
			}
			else
			{
				log.Debug("Remote dir {0} already cached", dirPath);
			}
		}

		/// <summary>
		/// Applies the chosen action to each pair. Local deletes run at once, and the other actions
		/// start asynchronous operations that report through the counter. A pair beneath a failed
		/// directory is recorded as failed, with that directory's exception. With StopOnError, the
		/// first error is rethrown to Synchronize.
		/// </summary>
		private void SynchronizeFiles(SyncTask syncTask, ArrayList pairs, Hashtable actions, Hashtable failedDirs)
		{
			log.Debug("SynchronizeFiles() - entry");
			// Held while the transfers are started, so that one finishing early can't complete the
			// task before the others have begun.
			syncTask.Counter.Increment();
			foreach (FTPFileSyncPair item in pairs)
			{
				FTPSyncFileAction action = (FTPSyncFileAction)actions[item];
				// Looked up before the action is applied, so nothing is attempted under a parent
				// that could not be created.
				string failedParent = FindFailedParent(item.RelativePath, failedDirs.Keys);
				if (failedParent != null)
				{
					log.Debug("Skipping {0} since creation of parent directory failed", item.RelativePath);
					syncTask.Results.Record(item, action, false, (Exception)failedDirs[failedParent]);
					continue;
				}
				log.Debug("Applying action {0} to {1} <=> {2}", action, (item.LocalFile != null) ? item.LocalFile.Path : "null", (item.RemoteFile != null) ? item.RemoteFile.Path : "null");
				try
				{
					switch (action)
					{
					case FTPSyncFileAction.DeleteLocal:
						// Only files are acted on; pairs for directories record nothing here.
						if (!item.LocalFile.Dir)
						{
							File.Delete(item.LocalFile.Path);
							// A local delete is synchronous, so it is recorded here and never
							// touches the counter.
							syncTask.Results.Record(item, action, true, null);
							log.Debug("DeleteLocalFile {0} {1}", syncTask.LocalDirectory, item);
						}
						break;
					case FTPSyncFileAction.DeleteRemote:
						if (!item.RemoteFile.Dir)
						{
							DeleteRemoteFile(syncTask, item, action);
						}
						break;
					case FTPSyncFileAction.Download:
						if (!item.RemoteFile.Dir)
						{
							DownloadFile(syncTask, item, action);
						}
						break;
					case FTPSyncFileAction.Upload:
						if (!item.LocalFile.Dir)
						{
							UploadFile(syncTask, item, action);
						}
						break;
					}
				}
				catch (Exception ex)
				{
					syncTask.Results.Record(item, action, false, ex);
					if (syncTask.Rules.StopOnError)
					{
						throw;
					}
				}
			}
			// The counter fires its callback only when it decrements back to zero, so releasing
			// the hold completes the task here if no transfer was started or all have finished.
			syncTask.Counter.Decrement();
			log.Debug("SynchronizeFiles() - exit");
		}

		/// <summary>
		/// The local path is resolved before Increment, so a path that GetLocalPath rejects throws
		/// without leaving the counter raised. Increment comes before BeginDownloadFile, so a
		/// callback that finishes quickly cannot decrement first.
		/// </summary>
		private void DownloadFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug("DownloadFile {0} {1}", syncTask.LocalDirectory, pair);
			string localPath = GetLocalPath(syncTask.LocalDirectory, pair.RelativePath);
			syncTask.Counter.Increment();
			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult item = connection.BeginDownloadFile(localPath, pair.RemoteFile.Path, OnDownloaded, new TransferState(syncTask, pair, action));
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Add(item);
			}
		}

		private void UploadFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug("UploadFile {0} {1}", syncTask.ServerDirectory, pair);
			// The relative path already uses slashes, so it is joined to the server directory as
			// it is.
			string remotePath = AppendSlash(syncTask.ServerDirectory) + pair.RelativePath;
			syncTask.Counter.Increment();
			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult item = connection.BeginUploadFile(pair.LocalFile.Path, remotePath, OnUploaded, new TransferState(syncTask, pair, action));
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Add(item);
			}
		}

		/// <summary>
		/// Follows the same order as the transfers: the counter goes up first, then the Begin call,
		/// then the result is tracked for cancellation.
		/// </summary>
		private void DeleteRemoteFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug("DeleteRemoteFile {0} {1}", syncTask.ServerDirectory, pair);
			string filename = AppendSlash(syncTask.ServerDirectory) + pair.RelativePath;
			syncTask.Counter.Increment();
			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult item = connection.BeginDeleteFile(filename, OnDeleteFile, new TransferState(syncTask, pair, action));
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Add(item);
			}
		}

		/// <summary>
		/// On success, it can also copy the remote timestamp onto the local file. A failure in that
		/// step is kept only in the counter's errors and does not change the transfer's recorded
		/// success. It then untracks the transfer and decrements the counter.
		/// </summary>
		private void OnDownloaded(IAsyncResult result)
		{
			try
			{
				Logger.SetTag(logTag);
				TransferState state = (TransferState)result.AsyncState;
				log.Log(Level.ALL, "OnDownloaded {0}", state.FilePair);
				try
				{
					connection.EndDownloadFile(result);
					state.Task.Results.Record(state.FilePair, state.Action, true, null);
				}
				catch (Exception ex2)
				{
					state.Task.Results.Record(state.FilePair, state.Action, false, ex2);
					// Keyed by the remote file path here, while the other callbacks use the
					// relative path.
					state.Task.Counter.RecordError(state.FilePair.RemoteFile.Path, ex2);
					if (!(ex2 is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
					{
						CancelTransfers();
						OnTransfersCompleted(state.Task);
					}
					else if (!(ex2 is FTPTaskCancelledException))
					{
						// Without StopOnError the other transfers go on, so this one counts as done.
						lock (ActiveTransfers.SyncRoot)
						{
							ActiveTransfers.Remove(result);
						}
						state.Task.Counter.Decrement();
					}
					// With StopOnError, completion is forced here because the counter is never
					// decremented for this item. In the other failure cases, return skips the
					// removal and the decrement, so the counter stays above zero.
					return;
				}
				try
				{
					if (state.Task.Rules.SyncLocalDateAfterDownload)
					{
						FileInfo fileInfo = new FileInfo(GetLocalPath(state.Task.LocalDirectory, state.FilePair.RelativePath));
						fileInfo.LastWriteTime = state.FilePair.RemoteFile.LastModified;
					}
				}
				catch (Exception ex)
				{
					state.Task.Counter.RecordError(state.FilePair.RelativePath, ex);
				}
				lock (ActiveTransfers.SyncRoot)
				{
					ActiveTransfers.Remove(result);
				}
				state.Task.Counter.Decrement();
			}
			catch (Exception error)
			{
				log.Error(error);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Records the outcome, and on a real failure with StopOnError it cancels the other
		/// transfers. In both cases it untracks this transfer and decrements the counter.
		/// </summary>
		private void OnUploaded(IAsyncResult result)
		{
			try
			{
				Logger.SetTag(logTag);
				TransferState state = (TransferState)result.AsyncState;
				try
				{
					log.Log(Level.ALL, "OnUploaded {0}", state.FilePair);
					connection.EndUploadFile(result);
					state.Task.Results.Record(state.FilePair, state.Action, true, null);
				}
				catch (Exception ex2)
				{
					state.Task.Results.Record(state.FilePair, state.Action, false, ex2);
					state.Task.Counter.RecordError(state.FilePair.RelativePath, ex2);
					if (!(ex2 is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
					{
						CancelTransfers();
					}
				}
				lock (ActiveTransfers.SyncRoot)
				{
					ActiveTransfers.Remove(result);
				}
				state.Task.Counter.Decrement();
			}
			catch (Exception error)
			{
				log.Error(error);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Same pattern as OnUploaded: record the outcome, cancel the others on a real failure with
		/// StopOnError, then untrack and decrement.
		/// </summary>
		private void OnDeleteFile(IAsyncResult result)
		{
			Logger.SetTag(logTag);
			try
			{
				TransferState state = (TransferState)result.AsyncState;
				try
				{
					log.Log(Level.ALL, "OnDeleteFile {0}", state.FilePair);
					connection.EndDeleteFile(result);
					state.Task.Results.Record(state.FilePair, state.Action, true, null);
				}
				catch (Exception ex2)
				{
					state.Task.Results.Record(state.FilePair, state.Action, false, ex2);
					state.Task.Counter.RecordError(state.FilePair.RelativePath, ex2);
					if (!(ex2 is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
					{
						CancelTransfers();
					}
				}
				lock (ActiveTransfers.SyncRoot)
				{
					ActiveTransfers.Remove(result);
				}
				state.Task.Counter.Decrement();
			}
			catch (Exception error)
			{
				log.Error(error);
			}
			finally
			{
				Logger.ClearTag();
			}
		}

		/// <summary>
		/// Works out the default action, then raises OnSynchronizingFile with it. A handler can
		/// change Action in the event args, and the changed value is returned.
		/// </summary>
		private FTPSyncFileAction GetSyncAction(FTPSyncRules rules, FTPFileSyncPair pair, bool timeIncludesSeconds)
		{
			FTPSyncFileEventArgs fTPSyncFileEventArgs = new FTPSyncFileEventArgs(rules, pair, DetermineSyncAction(rules, pair, timeIncludesSeconds));
			connection.OnSynchronizingFile(fTPSyncFileEventArgs);
			return fTPSyncFileEventArgs.Action;
		}

		/// <summary>
		/// Checks the rules in a fixed order, and the first one that applies decides. The source
		/// side is local for uploads and remote for downloads. Example: a download where the remote
		/// file is 200 bytes and the local one 100 bytes gives Download at the size check, without
		/// looking at dates. With equal sizes and no seconds, 10:05:30 against 10:05:10 compare as
		/// the same minute, so the result is None.
		/// </summary>
		private FTPSyncFileAction DetermineSyncAction(FTPSyncRules rules, FTPFileSyncPair pair, bool timeIncludesSeconds)
		{
			// The local entry is preferred for the filter check when it exists.
			FTPFile file = (pair.LocalFile != null) ? pair.LocalFile : pair.RemoteFile;
			FTPFile sourceFile = (rules.Direction == TransferDirection.UPLOAD) ? pair.LocalFile : pair.RemoteFile;
			FTPFile targetFile = (rules.Direction == TransferDirection.DOWNLOAD) ? pair.LocalFile : pair.RemoteFile;
			bool sourceAbsent = sourceFile == null;
			bool targetAbsent = targetFile == null;
			bool sourceNewer = !sourceAbsent && !targetAbsent && CompareDates(sourceFile.LastModified, targetFile.LastModified, timeIncludesSeconds) > 0;
			bool sameDate = !sourceAbsent && !targetAbsent && CompareDates(sourceFile.LastModified, targetFile.LastModified, timeIncludesSeconds) == 0;
			bool differentSize = !sourceAbsent && !targetAbsent && sourceFile.Size != targetFile.Size;
			FTPSyncFileAction transferAction = (rules.Direction == TransferDirection.UPLOAD) ? FTPSyncFileAction.Upload : FTPSyncFileAction.Download;
			// Directories are never filtered out, so their contents can still be reached.
			if (!file.Dir && !PassesFilter(rules, file))
			{
				log.Debug("Skipping since file-name filtered out: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			if (sourceAbsent && !targetAbsent)
			{
				if (rules.DeleteIfSourceAbsent)
				{
					log.Debug("Deleting target since source absent: {0}", pair.RelativePath);
					if (rules.Direction != TransferDirection.UPLOAD)
					{
						return FTPSyncFileAction.DeleteLocal;
					}
					return FTPSyncFileAction.DeleteRemote;
				}
				log.Debug("Skipping since source absent: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			// TransferAlways overrides the presence, size and date checks below, but comes after
			// the check for a missing source.
			if (rules.TransferAlways)
			{
				log.Debug("Transferring since TransferAlways: {0}", pair.RelativePath);
				return transferAction;
			}
			if (!sourceAbsent && targetAbsent)
			{
				if (rules.TransferMatchingOnly)
				{
					log.Debug("Skipping since target absent and transferring matching only: {0}", pair.RelativePath);
					return FTPSyncFileAction.None;
				}
				log.Debug("Transferring since target absent: {0}", pair.RelativePath);
				return transferAction;
			}
			// Both sides are present by this point, so TransferNewOnly skips every existing
			// target.
			if (rules.TransferNewOnly)
			{
				log.Debug("Skipping since target present: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			if (differentSize)
			{
				log.Debug("Transferring since target has different size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.Size, pair.RemoteFile.Size);
				return transferAction;
			}
			if (rules.IgnoreDate)
			{
				log.Debug("Skipping since target has same size and ignoring dates: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			if (sourceNewer)
			{
				log.Debug("Transferring since target older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return transferAction;
			}
			if (sameDate)
			{
				log.Debug("Skipping since same date & size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return FTPSyncFileAction.None;
			}
			// The only case left is a target newer than the source, and it is not overwritten.
			log.Debug("Skipping since source older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
			return FTPSyncFileAction.None;
		}

		/// <summary>
		/// Uses the callback when one is set, and passes every file when there are no patterns.
		/// Otherwise it starts from the opposite of include mode and flips to include mode's value
		/// on any match of the file name.
		/// </summary>
		private bool PassesFilter(FTPSyncRules rules, FTPFile file)
		{
			bool result;
			if (rules.FilterType == FTPFilterType.Callback)
			{
				result = rules.FilterCallback(file);
			}
			else if (rules.GetFilterPatterns() == null)
			{
				result = true;
			}
			else
			{
				result = !rules.IncludeFilesInFilter;
				IEnumerator enumerator = rules.GetFilterPatterns().GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						Regex regex = (Regex)enumerator.Current;
						// A file passes when any pattern matches it in include mode, and when
						// none of them does in exclude mode.
						if (regex.IsMatch(file.Name))
						{
							result = rules.IncludeFilesInFilter;
						}
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Null, blank or "." means the current directory, and a relative path is combined with it.
		/// Example: current "C:\work" with "out" gives "C:\work\out". A rooted path is returned as
		/// it is.
		/// </summary>
		private string ResolveLocalDirectory(string currentDirectory, string directory)
		{
			if (directory == null || directory.Trim() == "" || directory == ".")
			{
				directory = currentDirectory;
			}
			else if (!Path.IsPathRooted(directory))
			{
				directory = Path.Combine(currentDirectory, directory);
			}
			return directory;
		}

		/// <summary>
		/// Resolves the base (an empty base means ".") and the joined path to full paths, then
		/// throws unless the result is the base or lies under it. Example: base "C:\data" with
		/// "a/b.txt" gives "C:\data\a\b.txt", while "../x" resolves to "C:\x" and throws. Adding
		/// the separator to the prefix stops "C:\data2" from passing as inside "C:\data".
		/// </summary>
		private string GetLocalPath(string localDirectory, string relativePath)
		{
			string basePath = Path.GetFullPath(localDirectory.Length == 0 ? "." : localDirectory);
			string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
			string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Path is outside the local directory: " + relativePath);
			}
			return fullPath;
		}

		/// <summary>
		/// A missing local directory gives an empty listing. Without subdirectories, directory
		/// entries are dropped so that only top-level files are compared.
		/// </summary>
		private FTPFile[] GetLocalFileListing(ExFTPConnection ftpConnection, string directory, bool includeSubdirectories)
		{
			log.Debug("GetLocalFileListing({0},{1})", directory, includeSubdirectories);
			FTPFile[] files = new FTPFile[0];
			if (Directory.Exists(directory))
			{
				files = ftpConnection.RecursiveOperations.LocalDirDetails(directory, includeSubdirectories);
			}
			if (!includeSubdirectories)
			{
				ArrayList fileList = new ArrayList();
				foreach (FTPFile file in files)
				{
					if (!file.Dir)
					{
						fileList.Add(file);
					}
				}
				files = (FTPFile[])fileList.ToArray(typeof(FTPFile));
			}
			log.Debug("GetLocalFileListing()");
			return files;
		}

		/// <summary>
		/// The result always ends with a slash. Example: current "/home" with "site" gives
		/// "/home/site/", "/abs" gives "/abs/", and "" or "." gives "/home/".
		/// </summary>
		private string ResolveServerDirectory(string currentDirectory, string directory)
		{
			if (directory == null || directory.Trim() == "" || directory == ".")
			{
				directory = currentDirectory;
			}
			else if (!directory.StartsWith("/"))
			{
				directory = AppendSlash(currentDirectory) + directory;
			}
			directory = AppendSlash(directory);
			return directory;
		}

		/// <summary>
		/// Appends a slash to both sides, so only whole path segments match. Example: "a/b.txt"
		/// falls under key "a", because "a/b.txt/" starts with "a/", but "abc/x" does not fall
		/// under "ab". Returns the first matching key in the table's order, or null.
		/// </summary>
		private string FindFailedParent(string path, IEnumerable failedDirs)
		{
			foreach (string item in failedDirs)
			{
				if ((path + "/").StartsWith(item + "/"))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Drops entries whose name ends with a dot, such as "." and "..". Directories are also
		/// dropped when subdirectories are not included.
		/// </summary>
		private FTPFile[] FilterDotDirectories(bool includeSubdirectories, FTPFile[] files)
		{
			ArrayList fileList = new ArrayList();
			foreach (FTPFile file in files)
			{
				if (!file.Name.EndsWith(".") && !file.Name.EndsWith(".."))
				{
					if (includeSubdirectories || !file.Dir)
					{
						fileList.Add(file);
						continue;
					}
				}
				log.Debug("Filtered out dot dir {0}", file.Name);
			}
			return (FTPFile[])fileList.ToArray(typeof(FTPFile));
		}

		/// <summary>
		/// When server times lack seconds, both values are cut to the minute before comparing.
		/// Example: 10:05:59 and 10:05:00 then compare equal (0).
		/// </summary>
		private int CompareDates(DateTime first, DateTime second, bool includeSeconds)
		{
			if (!includeSeconds)
			{
				DateTime dateTime = new DateTime(first.Year, first.Month, first.Day, first.Hour, first.Minute, 0);
				DateTime t = new DateTime(second.Year, second.Month, second.Day, second.Hour, second.Minute, 0);
				if (dateTime < t)
				{
					return -1;
				}
				if (dateTime <= t)
				{
					return 0;
				}
				return 1;
			}
			return DateTime.Compare(first, second);
		}

		/// <summary>
		/// Example: "/srv" becomes "/srv/", while "/" and "/srv/" come back unchanged.
		/// </summary>
		private string AppendSlash(string path)
		{
			if (!path.EndsWith("/"))
			{
				return path + "/";
			}
			return path;
		}
	}
}
