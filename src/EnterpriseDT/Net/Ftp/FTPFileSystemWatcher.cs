using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Simulates the FileSystemWatcher component by making polling requests to the server and 
	/// comparing the results.
	/// </summary>
	public class FTPFileSystemWatcher : System.ComponentModel.Component, IFTPComponent
	{
		protected void OnCreated( string directory, FTPFile file )
		{
			if (Created != null) 
			{
				Created( this, new FTPFileChangeEventArgs(file) );
			}
		}

		protected void OnChanged( string directory, FTPFile file )
		{
			if (Changed != null) 
			{
				Changed( this, new FTPFileChangeEventArgs(file) );
			}
		}

		protected void OnDeleted( string directory, FTPFile file )
		{
			if (Deleted != null) 
			{
				Deleted( this, new FTPFileChangeEventArgs(file) );
			}
		}
		private bool DatesEqual(DateTime one, DateTime two)
		{
			// Without seconds from the server, the times are compared by their whole difference in
			// minutes.
			if (connection.TimeIncludesSeconds)
			{
				return one == two;
			}
			else
			{
				// TotalMinutes is fractional, so it is cut to whole minutes before comparing;
				// times 20 seconds apart give 0 and count as equal.
				return (int)(two-one).TotalMinutes == 0;
			}
		}

		#region Standalone class


		private Logger log = Logger.GetLogger("FTPFileSystemWatcher");
		private ExFTPConnection connection;
		private bool enabled = true;

		private String directory;
		/// <summary>
		/// Last listing of the watched folder, keyed by file name; compared with each new listing
		/// to find changes.
		/// </summary>
		private Hashtable files = new Hashtable();
		private bool dirPolling = true;
		private int delay = 1;
		private int pollingPeriod = 30;

		private Timer refreshTimer;
		private System.ComponentModel.IContainer components;


		///<summary>
		///Creates a FTPFileSystemWatcher component.
		///</summary> 
		public FTPFileSystemWatcher()
		{
			InitializeComponent();
		}


		#region Public properties

		///<summary>
		///Gets/sets whether we should delay for a few seconds before actually scanning a 
		///directory after getting a notification that the directory has changed.
		///</summary> 
		///<value>
		///The number of seconds to delay. Defaults to 1 second.
		///</value> 
		[DescriptionAttribute("Seconds to delay before requesting updates when directory-changes are detected.")]
		[Category("Behavior")]
		[DefaultValue(1)]
			public int DelayPeriodSecs 
		{
			set
			{
				delay = value;
			}
			get
			{
				return delay;
			}
		}


		///<summary>
		///Sets/gets whether changes will be tracked and events fired.
		///You will still need to set the Connection property.
		///</summary> 
		///<seealso cref="FTPFileSystemWatcher.Connection"/>
		[DescriptionAttribute("Enables generation of events.")]
		[DefaultValue(true)]
		[Category("Behavior")]
			public bool EnableRaisingEvents 
		{
			get
			{
				return enabled;
			}
			set
			{
				// At design time or with no change, only the flag is stored and the timer is left
				// alone.
				if (!DesignMode && enabled != value)
				{
					refreshTimer.Stop();
					if (! value)
					{
						refreshTimer.Stop();
						enabled = value;
						// update for remote changes we have "missed"
						if (dirPolling)
						{
							if (connection != null && connection.IsConnected)
							{
								// On disabling, one more listing is requested; its DirectoryListed
								// handler sees enabled false and returns.
								connection.BeginGetFileInfos(null, null);
							}
						}
					}
					else
					{
						enabled = value;
						// resynchronise with the server so polling starts again
						if (connection != null && connection.IsConnected)
						{
							connection.BeginGetFileInfos(null, null);
						}
					}
				}
				else
				{
					enabled = value;
				} 
			}
		}
		///<summary>
		///Gets/sets whether we should fetch directory information from the server at regular intervals
		///to ensure that at least every PollingPeriodSecs seconds, we do look at the directory.
		///</summary> 
		///<value>
		///true if we fetch the directories.
		///</value> 
		[DescriptionAttribute("Should we fetch directories every RefreshPeriodSecs seconds?")]
		[Category("Behavior")]
		[DefaultValue(true)]
		public bool DirectoryPollingEnabled
		{
			get
			{
				return dirPolling;
			}

			set
			{
				dirPolling = value;
			}
		}


		///<summary>
		///Gets/sets the polling rate in seconds for gathering directory information if DirectoryPollingEnabled is set.
		///</summary> 
		///<value>
		///Seconds for polling.
		///</value> 
		///<seealso cref="FTPFileSystemWatcher.DirectoryPollingEnabled"/>
		[DefaultValue(30)]
		[DescriptionAttribute("Polling rate for fetching directory information from the server.")]
		[Category("Behavior")]
		public int PollingPeriodSecs
		{
			get
			{
				return pollingPeriod;
			}
				
			set
			{
				pollingPeriod = value;
			}
		}


		///<summary>
		///Sets the FTP connection to track. You will still need to Enable raising events.
		///</summary> 
		///<seealso cref="FTPFileSystemWatcher.EnableRaisingEvents"/>
		[Category("Behavior")]
		[DescriptionAttribute("FTP connection for which to trigger change events.")]
		public ExFTPConnection Connection
		{
			get
			{
				return connection;
			}

			set
			{
				if (connection == value)
					return;
					
				if (!DesignMode)
				{
					// Handlers are detached from the old connection first, so its events no longer
					// reach this watcher.
					if (connection != null)
					{
						connection.Connected -= new FTPConnectionEventHandler(this.connection_Connected);
						connection.Closed -= new FTPConnectionEventHandler(this.connection_Closed);
						connection.ServerDirectoryChanged -= new FTPDirectoryEventHandler(this.connection_ServerDirectoryChanged);
						connection.DirectoryListing -= new FTPDirectoryListEventHandler(this.connection_DirectoryListing);
						connection.DirectoryListed -= new FTPDirectoryListEventHandler(this.connection_DirectoryListed);
						connection.Uploaded -= new FTPFileTransferEventHandler(this.connection_SendFileComplete);
						connection.RenamedFile -= new FTPFileRenameEventHandler(this.connection_RenamedFile);
						connection.Deleted -= new FTPFileTransferEventHandler(this.connection_Deleted);
					}
					
					if (value != null)
					{
						value.Connected += new FTPConnectionEventHandler(this.connection_Connected);
						value.Closed += new FTPConnectionEventHandler(this.connection_Closed);
						value.ServerDirectoryChanged += new FTPDirectoryEventHandler(this.connection_ServerDirectoryChanged);
						value.DirectoryListing += new FTPDirectoryListEventHandler(this.connection_DirectoryListing);
						value.DirectoryListed += new FTPDirectoryListEventHandler(this.connection_DirectoryListed);
						value.Uploaded += new FTPFileTransferEventHandler(this.connection_SendFileComplete);
						value.RenamedFile += new FTPFileRenameEventHandler(this.connection_RenamedFile);
						value.Deleted += new FTPFileTransferEventHandler(this.connection_Deleted);
					}
				}
			
				connection = value;
			}
		}

		#endregion

		#region Event information

		///<summary>
		///File was created in a watched directory.
		///</summary> 
		public event FTPFileChangeEventHandler Created;


		///<summary>
		///File was changed in a watched directory.
		///</summary> 
		public event FTPFileChangeEventHandler Changed;


		///<summary>
		///File was deleted from a watched directory
		///</summary> 
		public event FTPFileChangeEventHandler Deleted;
		#endregion

		#region Event (connection) handlers
		private void connection_Connected(object sender, FTPConnectionEventArgs e)
		{
			if (!enabled)
				return;
	
			refreshTimer.Stop();

			// A positive delay waits that many seconds before listing, so a burst of notifications
			// gives one listing; 0 lists at once.
			if (delay > 0)
			{
				refreshTimer.Interval = delay * 1000;
				refreshTimer.Start();
			}
			else
			{
				// called even if auto-refresh disabled, since we need to synch dir with local
				connection.BeginGetFileInfos(null, null);
			}
		}

		private void connection_Closed(object sender, FTPConnectionEventArgs e)
		{
			refreshTimer.Stop();
		}

		private void connection_ServerDirectoryChanged(object sender, FTPDirectoryEventArgs e)
		{
			if (!enabled)
				return;
			
			refreshTimer.Stop();
			
			if (delay > 0)
			{
				refreshTimer.Interval = delay * 1000;
				refreshTimer.Start();
			}
			else
			{
				// called even if auto-refresh disabled, since we need to synch dir with local
				connection.BeginGetFileInfos(null, null);
			}
		}

		private void connection_DirectoryListing(object sender, FTPDirectoryListEventArgs e)
		{
			// Stops a pending tick so a scheduled listing does not start while one is running.
			refreshTimer.Stop();
		}

		private void connection_DirectoryListed(object sender, FTPDirectoryListEventArgs e)
		{
			if (!enabled)
				return;
			
			refreshTimer.Stop();
			
			if (e.FileInfos == null)
			{
				if (dirPolling)
				{
					refreshTimer.Interval = pollingPeriod * 1000;
					refreshTimer.Start();
				}
				return;
			}
			
			// Events fire only when the listing is of the same folder as last time; a listing of
			// another folder just replaces the stored state.
			if (directory == e.DirectoryPath)
			{
				// detect and notifiy creation and modification of files
				foreach (FTPFile file in e.FileInfos)
				{
					if (!files.ContainsKey(file.Name))
					{
						OnCreated(directory, file);
					}
					else
					{
						FTPFile oldFile = (FTPFile)files[file.Name];
						if (oldFile.Size != file.Size || !DatesEqual(oldFile.LastModified, file.LastModified))
						{
							OnChanged(directory, file);
						}
					}
				}

				// detect deletions
				foreach (FTPFile oldFile in files.Values)
				{
					bool stillThere = false;
					foreach (FTPFile file in e.FileInfos)
					{
						if (oldFile.Name == file.Name)
						{
							stillThere = true;
							break;
						}
					}
					if (!stillThere)
					{
						OnDeleted(directory, oldFile);
					}
				}
			}
			
			// The stored state is replaced even when no events were raised, so the next listing
			// compares against this one.
			directory = e.DirectoryPath;
			files.Clear();
			
			// store for future comparison
			foreach (FTPFile file in e.FileInfos)
			{
				files[file.Name] = file;
			}

			if (dirPolling)
			{
				// for next time
				refreshTimer.Interval = pollingPeriod * 1000;
				refreshTimer.Start();
			}
		}


		private void connection_SendFileComplete(object sender, FTPFileTransferEventArgs e)
		{
			if (!enabled)
				return;
			
			if (e.RemoteDirectory == directory)
			{
				// Built from transfer details, so this entry may differ from what a server listing
				// would give.
				FTPFile file = new FTPFile(e.RemoteFileName, e.RemoteFileSize, false, e.LastWriteTime);
				if (files.ContainsKey(file.Name))
				{
					// Only the date decides a change here, and an existing entry is not replaced
					// with the new details.
					if (!DatesEqual(file.LastModified, ((FTPFile)files[file.Name]).LastModified))
					{
						OnChanged(directory, file);
					}
				}
				else
				{
					OnCreated(directory, file);
					files[file.Name] = file;
				}
			}
		}

		private void connection_RenamedFile(object sender, FTPFileRenameEventArgs e)
		{
			if (!enabled)
				return;
			
			// Only names in the stored listing raise events; the rename is reported as a delete of
			// the old name then a create of the new one.
			if (files.ContainsKey(e.OldFileName))
			{
				FTPFile file = (FTPFile)files[e.OldFileName];
				OnDeleted(directory, file);
				files.Remove(e.OldFileName);
				// The same FTPFile object is renamed, so a handler still holding it from the
				// Deleted event sees the new name.
				file.Name = e.NewFileName;
				
				OnCreated(directory, file);
				files[file.Name] = file;
			}
		}

		private void connection_Deleted(object sender, FTPFileTransferEventArgs e)
		{
			if (!enabled)
				return;
			
			if (e.RemoteDirectory == directory && files.ContainsKey(e.RemoteFileName))
			{
				OnDeleted(directory, (FTPFile)files[e.RemoteFileName]);
				files.Remove(e.RemoteFileName);
			}
		}

		#endregion

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.refreshTimer = new System.Windows.Forms.Timer(this.components);
			// 
			// refreshTimer
			// 
			this.refreshTimer.Interval = 1000;
			this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
		}

		private void refreshTimer_Tick(object sender, System.EventArgs e)
		{
			if (!enabled)
				return;
			
			// BeginGetFileInfos runs asynchronously; stopping makes each tick one-shot, and
			// DirectoryListed restarts the timer.
			connection.BeginGetFileInfos(null, null);
			refreshTimer.Stop();
		}

		public void LinkComponent(IFTPComponent component)
		{
			// Only an ExFTPConnection is linked; other components are ignored.
			if (component is ExFTPConnection)
				Connection = (ExFTPConnection)component;
		}
		#endregion
	}
}
