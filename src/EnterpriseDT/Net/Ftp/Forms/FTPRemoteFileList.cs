namespace EnterpriseDT.Net.Ftp.Forms
{

	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Drawing;
	using System.Resources;
	using System.Text;
	using System.Windows.Forms;
	using EnterpriseDT.Util;
	using EnterpriseDT.Util.Debug;
	using EnterpriseDT.Net.Ftp;

	/// <summary>
	/// FTPRemoteFileList is a user control that presents a graphical view of the directory 
	/// structure of a remote FTP site accessible through an ExFTPConnection object. It also can 
	/// be used as a drop-target to upload files from the desktop.
	/// </summary>
	/// <remarks>
	/// FTPRemoteFileList presents an Explorer-like view of a remote directory structure that 
	/// may be accessed through an ExFTPConnection object. It displays the filename and last 
	/// modification date of each file or directory. The user may create, delete, or navigate 
	/// the directories, and may rename, select or delete the files.
	/// <p>
	/// The control also supports drag and drop directory navigation and file transfer
	/// operations and can act as a drag-source that other applications can drop file-data
	/// onto.  When files are dropped by another application onto the file list a 
	/// <see cref="DragDrop"/> event is fired allowing the containing application to act on 
	/// the file data.
	/// </p>
	/// <p>
	/// The file-listing is updated asynchronously via a background thread whose call-backs 
	/// are transferred to the UI thread.
	/// </p>
	/// <p>
	/// An instance of ExFTPConnection <em>must</em> be set before this component will function.
	/// </p>
	/// </remarks>
	[ DefaultProperty("Connection"),
	 ToolboxBitmap(typeof(FTPRemoteFileList))]
	[Obsolete("This component is no longer supported.")]
	public class FTPRemoteFileList : FTPFileList
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public FTPRemoteFileList()
		{
			InitializeComponent();
			// This control offers uploading only by dropping files, so the menu entry is removed.
			itemMenu.MenuItems.Remove(uploadMenuItem);
		}

		/// <summary>
		/// Dispose of the connection.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				if (Connection != null)
				{
					// Assigning null goes through the Connection setter, which unsubscribes this
					// control from the connection's events before disposal.
					Connection = null ;
				}
			}
		
			base.Dispose(disposing);
		}
		
		#region Designed Interface
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FTPRemoteFileList));
			this.directoryLabel = new System.Windows.Forms.Label();
			this.directoryTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// fileListView
			// 
			this.fileListView.AllowDrop = true;
			this.fileListView.Name = "fileListView";
			this.fileListView.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnDragDrop);
			this.fileListView.DragEnter += new System.Windows.Forms.DragEventHandler(this.OnDragEnter);
			// 
			// dirPanel
			// 
			this.dirPanel.Controls.Add(this.directoryTextBox);
			this.dirPanel.Controls.Add(this.directoryLabel);
			this.dirPanel.Location = new System.Drawing.Point(0, 0);
			this.dirPanel.Name = "DirectoryPanel";
			// 
			// DirectoryLabel
			// 
			this.directoryLabel.Dock = System.Windows.Forms.DockStyle.Left;
			this.directoryLabel.Location = new System.Drawing.Point(0, 0);
			this.directoryLabel.Name = "DirectoryLabel";
			this.directoryLabel.Size = new System.Drawing.Size(96, 20);
			this.directoryLabel.TabIndex = 0;
			this.directoryLabel.Text = "Remote Directory:";
			this.directoryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.directoryLabel.TextChanged += new System.EventHandler(this.OnLabelChange);
			// 
			// DirectoryTextBox
			// 
			this.directoryTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.directoryTextBox.Location = new System.Drawing.Point(88, 0);
			this.directoryTextBox.Name = "DirectoryTextBox";
			this.directoryTextBox.Size = new System.Drawing.Size(177, 20);
			this.directoryTextBox.TabIndex = 2;
			this.directoryTextBox.Text = "";
			this.directoryTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnKeyPress);
			this.directoryTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnKeyUp);
			// 
			// FTPRemoteFileList
			// 
			this.Name = "FTPRemoteFileList";
			this.Load += new System.EventHandler(this.FTPRemoteFileList_Load);
			this.ResumeLayout(false);

		}
		#endregion
		#region Member-variables and Properties

		/// <summary>
		/// Whether the component is is read-only or read-write.
		/// </summary>
		[ Category("Behavior"), 
		Description("Indicates whether or not uploading of files is permitted."),
		DefaultValue(true),
		RefreshProperties(RefreshProperties.All) 
		]
		public override bool AllowUpload
		{
			get { return base.AllowUpload ; }
			set 
			{  
				base.AllowUpload = value;
				// AllowDrop follows AllowUpload, so the control refuses drops when uploading is
				// off.
				AllowDrop = value;
			}
		}

		/// <summary>
		/// Acts as a shortcut to AllowDelete, AllowRename, AllowUpload and AllowDrop.
		/// </summary>
		/// <remarks>
		/// In order to get FTPRemoteFileList into read-only mode, you must
		/// set AllowDelete, AllowRename, AllowUpload and AllowDrop to false.
		/// </remarks>
		[ Category("Behavior"), 
		Description("Controls whether files can be renamed, deleted or uploaded."),
		DefaultValue(false), RefreshProperties(RefreshProperties.All)]
		public bool ReadOnly
		{
			// Reads true only when all four flags are false. Setting it assigns the negated value
			// to all four.
			get { return !AllowDelete && !AllowRename && !AllowUpload && !AllowDrop; }
			set { AllowDelete = AllowRename = AllowUpload = AllowDrop = !value ; }
		}

		/// <summary>
		/// Gets or sets the connection object.
		/// </summary>
		[ Category("Behavior") ]
		public override ExFTPConnection Connection
		{
			get { return base.Connection; }
			set 
			{
				// Assigning the same connection again returns early, so its handlers are never
				// detached and re-added.
				if (Connection == value)
				{
					return ;
				}
				
				// In design mode no handlers are attached, so none are removed either.
				if (!DesignMode)
				{
					// Detaching must happen before base.Connection is replaced, because
					// RemoveConnectionHandlers unsubscribes from whatever Connection returns at
					// that moment.
					if (Connection != null)
					{
						RemoveConnectionHandlers();
					}
			
					if (value != null)
					{
						AddConnectionHandlers(value);
					}
				}
								
				base.Connection = value;
			}
		}


		/// <summary>
		/// Gets the current directory on the remote server.
		/// </summary>
		[ Browsable(false) ]
		public string CurrentDirectory
		{
			get { return currentDirectory; }
			set { ChangeDirectory(value); }
		}

		/// <summary>
		/// Panel in which directory information is displayed.
		/// </summary>
		[ Category("Components"),
		Description("Panel in which directory information is displayed."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content) ]
		public Panel DirectoryPanel
		{
			get { return dirPanel; }
		}

		/// <summary>
		/// Label of directory panel.
		/// </summary>
		[ Category("Components"),
		Description("Label of directory panel."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content) ]
		public Label DirectoryLabel
		{
			get { return directoryLabel; }
		}

		/// <summary>
		/// TextBox showing directory.
		/// </summary>
		[ Category("Components"),
		Description("TextBox showing directory."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content) ]
		public TextBox DirectoryTextBox
		{
			get { return directoryTextBox; }
		}

		private EnterpriseDT.Util.Debug.Logger logger = 
			EnterpriseDT.Util.Debug.Logger.GetLogger("FTPRemoteFileList");
		
		#endregion
		#region Non-Designed Interface
		private FTPFile parentDir = new FTPFile( "..", 0, true, DateTime.Now );
		private System.ComponentModel.IContainer components;
		private Color originalBackColor = Color.Empty ;
		private System.Windows.Forms.Label directoryLabel;
		private System.Windows.Forms.TextBox directoryTextBox;
		private string previousDirectory;
		private string currentDirectory;
		private string directoryToSelect;
		private bool loaded;
		private string savedDirectoryPath;
		private FTPFile[] savedFiles;


		#region Directory Paths exposed by the RemoteFileList
		/// <summary>
		/// Changes the current directory shown.
		/// </summary>
		/// <param name="newDirectory">New directory.</param>
		public void ChangeDirectory(string newDirectory)
		{
			logger.Debug("ChangeDirectory('" + newDirectory+"')");

			// Filter out multiple requests for same directory
			if (newDirectory == currentDirectory)
			{
				return;
			}

			// Remembered so that a failed listing (HandleListedDirectory) or a failed fill can
			// return here.
			previousDirectory = currentDirectory;

			// Initiate asynchronous directory change request
			Connection.BeginChangeWorkingDirectory(newDirectory, 
				new AsyncCallback(OnDirectoryChanged), null);
		}

		/// <summary>
		/// Callback to handle changed-directory requests.
		/// </summary>
		/// <param name="res"></param>
		private void OnDirectoryChanged(IAsyncResult res)
		{	
			logger.Debug("OnDirectoryChanged");

			try
			{
				Connection.EndChangeWorkingDirectory(res);
				// The server's reported path is used rather than the requested name, so relative
				// requests like ".." become absolute paths.
				string newDirectory = currentDirectory = Connection.ServerDirectory ;
				RunGUI(delegate 
				{
					directoryTextBox.Text = newDirectory;
				});

				// Get the new file list, using the cached listing if there is one.
				if (Connection.IsListingInCache(currentDirectory))
				{
					Connection.BeginGetFileInfos(currentDirectory, 
						new AsyncCallback(OnGotFileListNoResults), null);
				}
				else 
				{
					Connection.BeginGetFileInfos(new AsyncCallback(OnGotFileListNoResults), null);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				RunGUI(delegate 
				{
					EnableControl(true, true);
				});
			}
		}

		/// <summary>
		/// Handles when the file-list is obtained from the server.
		/// </summary>
		/// <param name="a"></param>
		private void OnGotFileListNoResults(IAsyncResult a)
		{
			try
			{
				// The view is filled from the DirectoryListed event, not from this result. This
				// call completes the operation so that errors get logged.
				FTPFile[] fileList = Connection.EndGetFileInfos(a);
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
		}
		#endregion

		#region Methods overriden from FTPFileList
		/// <summary>
		/// Show a menu of actions to perform on the currently selected FTP file(s).
		/// </summary>
		/// <param name="point"></param>
		protected override void OnShowMenu(Point point)
		{
			if (AllowContextMenu && Connection != null && Connection.IsConnected) 
			{
				itemMenu.Show(fileListView, point);
			}
		}
		
		/// <summary>
		/// Callback invoked when an item is selected in the FTPFileList.
		/// </summary>
		/// <param name="selectedItem"></param>
		/// <param name="forceTransfer"></param>
		protected override void OnSelectItem(FTPFileListItem selectedItem, bool forceTransfer)
		{
			if (!Connection.IsConnected) 
				return;
			
			FTPFile fileInfo = selectedItem.FileInfo;
			// The name comes from the server. Path.Combine returns it unchanged if it is rooted,
			// so the result is checked with IsInsideDirectory before any download starts.
			string localFile = System.IO.Path.Combine(Connection.LocalDirectory, fileInfo.Name);
			// Links are handled like directories, so selecting one navigates into it.
			if (fileInfo.Dir || fileInfo.Link) // added check for links to traverse links
			{
				if (forceTransfer && AllowDownload)
				{
					if (!IsInsideDirectory(Connection.LocalDirectory, localFile))
					{
						logger.Warn("Remote name '" + fileInfo.Name + "' does not resolve to a location within the local directory; download skipped.");
						return;
					}
					// A forced transfer of a directory downloads its whole tree with mask "*" into
					// a local folder of the same name.
					Connection.BeginDownloadMultiple(localFile, fileInfo.Name, "*", true, null, null);
				}
				else
				{
					// The control stays disabled with a wait cursor until HandleListedDirectory
					// re-enables it.
					EnableControl(false, true);
					ChangeDirectory(fileInfo.Name);
				}
			}
			else
			{
				if (AllowDownload) 
				{
					if (!IsInsideDirectory(Connection.LocalDirectory, localFile))
					{
						logger.Warn("Remote name '" + fileInfo.Name + "' does not resolve to a location within the local directory; download skipped.");
						return;
					}
					// The server-supplied Identifier, when present, takes precedence over the
					// display name for all remote operations.
					Connection.BeginDownloadFile(localFile, 
						fileInfo.Identifier != null ? fileInfo.Identifier : fileInfo.Name, null, null);
				}
			}
		}

		/// <summary>
		/// Checks whether the given path lies strictly within the given base directory.
		/// </summary>
		private static bool IsInsideDirectory(string baseDirectory, string path)
		{
			// An empty or null base directory is treated as the process's current directory.
			// GetFullPath resolves ".." segments and rooted names, so a remote name such as "..\x"
			// ends up outside the base and fails the check.
			string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
			string fullPath = System.IO.Path.GetFullPath(path);
			string separator = System.IO.Path.DirectorySeparatorChar.ToString();
			// The trailing separator stops sibling folders from matching. Without it, base
			// "C:\data" would accept "C:\data2\x", because that string starts with "C:\data". With
			// it, the base itself ("C:\data") is also rejected, so the path must lie strictly
			// inside.
			if (!fullBase.EndsWith(separator))
			{
				fullBase += separator;
			}
			// Windows paths are case-insensitive, so the comparison ignores case.
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Process a name change request in an FTPRemoteFileList.
		/// </summary>
		/// <param name="selectedItem"></param>
		/// <param name="newName"></param>
		/// <returns></returns>
		protected override bool OnNameChange(FTPFileListItem selectedItem, string newName)
		{
			if (Connection.IsConnected)
			{
				try
				{
					string oldName = selectedItem.FileInfo.Identifier != null ? 
						selectedItem.FileInfo.Identifier : selectedItem.FileInfo.Name;
					
					Connection.RenameFile(oldName, newName);
					
					// Any exception falls through to return false, which makes the list revert the
					// edited name.
					return true;				
				}
				catch (Exception)
				{						
				}
			}
			
			// It failed, so return false and redraw the file list.
			return false;
		}

		/// <summary>
		/// Get data to be exported during drag operations.
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		protected override IDataObject GetDragData(FTPFileListItem[] items)
		{
			if (!AllowDownload)
			{
				// Returning null means nothing can be dragged out while downloading is disallowed.
				return null;
			}
			StringBuilder buf = new StringBuilder();
			foreach (FTPFileListItem item in items)
			{
				if (buf.Length > 0)
				{
					buf.Append(";");
				}
				// Entries are joined by ";". Each one is "D " or "F ", then the name, then ":" and
				// the Identifier if there is one. Example: "D docs;F a.txt:42".
				buf.Append(item.FileInfo.Dir ? "D " : "F ");
				buf.Append(item.FileInfo.Name);
				if (item.FileInfo.Identifier != null)
				{
					buf.Append(":").Append(item.FileInfo.Identifier);
				}
			}

			return new DataObject(DataFormats.Text, buf.ToString());
		}

		/// <summary>
		/// Deletes the given item from the FTPRemoteFileList asynchronously.
		/// </summary>
		/// <param name="fileItem"></param>
		protected override void OnDeleteItem(FTPFileListItem fileItem)
		{
			FTPTask task = null;
			string fileName = fileItem.FileInfo.Identifier != null ? fileItem.FileInfo.Identifier : fileItem.FileInfo.Name;
			if (!fileItem.FileInfo.Dir)
			{
				task = (FTPTask)Connection.BeginDeleteFile(fileName, 
					new AsyncCallback(OnFileDeleted), fileItem);
			}
			else
			{
				task = (FTPTask)Connection.BeginDeleteDirectoryTree(fileName, 
					new AsyncCallback(OnDirectoryDeleted), fileItem);
			} 
			
			// Prioritize this task so it can be done as soon as possible, given the FTP API constraints.
			Connection.PrioritizeTask(task);
		}
		
		/// <summary>
		/// Create a directory asynchronously.
		/// </summary>
		/// <param name="name"></param>
		protected override void OnCreateDirectory(string name)
		{
			// Remembered so that when the new folder appears in the next listing, UpdateFileList
			// opens it for renaming.
			this.directoryToSelect = name;
			
			Connection.BeginCreateDirectory(name, null, null);
		}
		#endregion

		#region FTPRemoteFileList specific FTP callback methods

		/// <summary>
		/// A file was deleted on the FTP server.
		/// </summary>
		/// <param name="result"></param>
		protected void OnFileDeleted(IAsyncResult result) 
		{
			FTPControl.Runner delegateForInvokeRequired = null;
			try
			{
				// The item is removed only when the server reports the delete as successful.
				if (Connection.EndDeleteFile(result))
				{
					if (delegateForInvokeRequired == null)
					{
						delegateForInvokeRequired = delegate 
						{					
							// AsyncState is the FTPFileListItem passed to BeginDeleteFile in
							// OnDeleteItem.
							this.fileListView.Items.Remove((FTPFileListItem)result.AsyncState);
						};
					}
					RunGUI(delegateForInvokeRequired);
				}
			}
			catch (Exception ex)
			{
				logger.Error("Could not delete file", ex);
			}
		}
	
		/// <summary>
		/// A directory was deleted on the remote server.
		/// </summary>
		/// <param name="result"></param>
		protected void OnDirectoryDeleted(IAsyncResult result) 
		{
			FTPControl.Runner delegateForInvokeRequired = null;
			try
			{
				Connection.EndDeleteDirectoryTree(result);
				if (delegateForInvokeRequired == null)
				{
					delegateForInvokeRequired = delegate 
					{					
						this.fileListView.Items.Remove((FTPFileListItem)result.AsyncState);
					};
				}
				RunGUI(delegateForInvokeRequired);
			}
			catch (Exception ex)
			{
				logger.Error("Could not delete directory", ex);
			}
		}
	
		/// <summary>
		/// Handles a change in a directory on the FTP server.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnCurrentDirectoryChanged(object a, FTPDirectoryEventArgs b)
		{
			// Reacts only while no directory is known, that is, on the first change after
			// connecting. Later changes go through OnDirectoryChanged.
			if (b.Succeeded && currentDirectory == null)
			{
				RunGUI(delegate 
				{
					directoryTextBox.Text = currentDirectory = Connection.ServerDirectory ;		
					Connection.BeginGetFileInfos(null, null);
				});
			}
		}
		
		/// <summary>
		/// Handles a file-upload-completion event asynchronously.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnUploadCompleted(object a, FTPFileTransferEventArgs b)
		{
			// Refreshes only when the upload landed in the directory being shown.
			if (b.Succeeded && b.RemoteDirectory == currentDirectory)
			{
				RunGUI(delegate 
				{
					RefreshFileList();
				});
			}
		}

		/// <summary>
		/// Handles a server directory create event asynchronously.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnServerDirectoryCreated(object a, FTPDirectoryEventArgs b)
		{
			// The parent folder of the new directory is compared with the shown directory.
			if (b.Succeeded && PathUtil.GetFolderPath(b.NewDirectoryPath) == currentDirectory)
			{
				RunGUI(delegate 
				{
					RefreshFileList();
				});
			}
		}

		/// <summary>
		/// Handle a server directory deletion event asynchronously.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnServerDirectoryDeleted(object a, FTPDirectoryEventArgs b)
		{
			if (b.Succeeded && PathUtil.GetFolderPath(b.NewDirectoryPath) == currentDirectory)
			{
				RunGUI(delegate 
				{
					RefreshFileList();
				});
			}
		}

		/// <summary>
		/// Handle a connection close event.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnConnectionClose(object a, FTPConnectionEventArgs b)
		{
			RunGUI(delegate 
			{
				fileListView.Items.Clear();	
				fileListView.BackColor = SystemColors.ControlLight; 			
				directoryTextBox.Text = "";	
				// Clearing currentDirectory lets OnCurrentDirectoryChanged initialise the view
				// again on the next connection.
				currentDirectory = null;		
				EnableControl(false, false);
			});
		}

		/// <summary>
		/// Handles a rename event.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnRename(object a, FTPFileRenameEventArgs b)
		{
			if ((b.Succeeded && b.OldDirectory == currentDirectory) || b.NewDirectory == currentDirectory)
			{
				RunGUI(delegate 
				{
					RefreshFileList();
				});
			}
		}

		/// <summary>
		/// Handles a "directory listing" event by disabling the control while the
		/// current directory is being listed.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnDirectoryListingServer(object a, FTPDirectoryListEventArgs b)
		{
			if (b.DirectoryPath == currentDirectory)
			{
				RunGUI(delegate 
				{
					EnableControl(false, true);
				});
			}
		}

		/// <summary>
		/// Handles an event for when the directory has been listed.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		private void OnDirectoryListed(object a, FTPDirectoryListEventArgs b)
		{
			// Listings of other directories are ignored, so they never replace the shown contents.
			if (b.DirectoryPath != currentDirectory)
			{
				return ;
			}

			RunGUI(delegate 
			{
				HandleListedDirectory(b);
			});
		}

		private void HandleListedDirectory(FTPDirectoryListEventArgs b)
		{
			if (b.Succeeded)
			{
				UpdateFileList(b.DirectoryPath, b.FileInfos);
				
				if (directoryChanged != null)
				{
					directoryChanged(this, 
						new FTPDirectoryEventArgs(previousDirectory, currentDirectory, DateTime.MinValue, null));
				}
			}
			else
			{
				// On failure, the text box and currentDirectory revert. Subscribers get identical
				// old and new paths plus the exception.
				directoryTextBox.Text = currentDirectory = previousDirectory ;
				if (directoryChanged != null)
				{
					directoryChanged(this, 
						new FTPDirectoryEventArgs(currentDirectory, currentDirectory, 
						DateTime.MinValue, b.Exception));
				}
			}

			// The control is re-enabled whether or not the listing succeeded.
			EnableControl(true, true);
		}

		/// <summary>
		/// Updates the list of files with the set of new files.
		/// </summary>
		/// <param name="directoryPath"></param>
		/// <param name="files"></param>
		private void UpdateFileList(string directoryPath, FTPFile[] files)
		{
			// If form not loaded, save for later and return
			if (!loaded)
			{
				savedDirectoryPath = directoryPath ;
				savedFiles = files ;
				return ;
			}

			ListViewItem itemToEdit = null;
			// The sorter is detached while items are added, so the list is sorted once in the
			// finally block rather than on every Add.
			IComparer sv = this.ListViewItemSorter;
			try 
			{
				fileListView.SuspendLayout();
			
				fileListView.Items.Clear();
				// The synthetic ".." entry is added for every directory except "/".
				if (ShowDirectories && showParentDir && directoryPath != "/") 
				{	
					// don't bother if at root
					fileListView.Items.Add(CreateListViewItem(parentDir));
				} 
				logger.Debug("Adding {0} items to list", files.Length);
				ListViewItemSorter = null;
				if (files != null) 
				{
					foreach (FTPFile fileInfo in files) 
					{
						if ((fileInfo.Name != "." && fileInfo.Name != "..") && (ShowDirectories && fileInfo.Dir) || 
							(!fileInfo.Dir && ShowFile(fileInfo)))
						{
							ListViewItem item = CreateListViewItem(fileInfo);
							fileListView.Items.Add(item);
							// Logs progress every 1000 items, e.g. at 1000, 2000 and 3000.
							if (fileListView.Items.Count % 1000 == 0)
							{
								logger.Debug("Added {0} items to list so far", fileListView.Items.Count);
							}
							// Matches a folder just created by OnCreateDirectory. The match is
							// cleared so only one item is put into edit mode.
							if (this.directoryToSelect == fileInfo.Name)
							{
								itemToEdit = item;
								directoryToSelect = null;
							}
						}
					}
				}
				logger.Debug("Finished adding {0} items to list", files.Length);
			}
			catch (Exception ex)
			{
				// A failure while filling the view returns to the directory shown before.
				ChangeDirectory(previousDirectory);
				logger.Error("Error while filling FTPRemoteFileList", ex);
			}
			finally 
			{
				fileListView.ResumeLayout();
				fileListView.BackColor = originalBackColor ;
				if (itemToEdit != null)
				{
					// Editing starts only after layout has resumed, so the label editor appears on
					// the final layout.
					itemToEdit.BeginEdit();
				}
				ListViewItemSorter = sv;
				logger.Debug("Sorting list");
				fileListView.Sort();
			}
		}
		#endregion

		#region Non-shared designed-interface event-handlers
		/// <summary>
		/// Called after Windows Form controls have been created.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FTPRemoteFileList_Load(object sender, System.EventArgs e)
		{
			// Initialise
			if (!DesignMode)
			{
				// Set first, so the UpdateFileList call below fills the view instead of saving the
				// listing again.
				loaded = true ;

				// A bit of default initialization
				originalBackColor = fileListView.BackColor ;
				fileListView.BackColor = SystemColors.ControlLight; 
				EnableControl(false, false);
				if (savedDirectoryPath != null && savedFiles != null)
				{
					// Items added prior to form load
					directoryTextBox.Text = currentDirectory = savedDirectoryPath ;
					UpdateFileList(savedDirectoryPath, savedFiles);
					EnableControl(true, true);
					savedDirectoryPath = null;
					savedFiles = null;
				}
				else if (Connection != null && Connection.IsConnected && currentDirectory == null)
				{
					// No items added before form load
					directoryTextBox.Text = currentDirectory = Connection.ServerDirectory ;

					// Get current folder contents
					Connection.BeginGetFileInfos(null, null);
				}
			}

			AutoResizeLabel(directoryLabel);
		}		
		
		/// <summary>
		/// Indicate that dragged data is welcome.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnDragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}
		 
		/// <summary>
		/// Try to process drag-drop upload.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OnDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (Connection == null)
			{ 
				logger.Warn("Files dropped, but connection not set."); 
				return ;
			}

			if (AllowUpload && e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// A DragDrop subscriber replaces the built-in upload entirely.
				if (dragDrop != null)
				{
					dragDrop(sender, e);
				}
				else
				{
					string[] fileNames = (string[]) e.Data.GetData(DataFormats.FileDrop);
					foreach (string fileName in fileNames)
					{
						// Files are uploaded under their own name and directories recursively with
						// mask "*". Paths that are neither are skipped.
						if (System.IO.File.Exists(fileName))
						{
							Connection.BeginUploadFile(fileName, System.IO.Path.GetFileName(fileName), null, null);
						}
						else if (System.IO.Directory.Exists(fileName))
						{
							Connection.BeginUploadMultiple(fileName, 
								System.IO.Path.GetFileName(fileName), "*", true, null, null);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Processes enter key pressing to change directory and shortcuts.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == 13) // enter key
			{
				// Marking the key handled stops the text box from processing the Enter character
				// itself.
				e.Handled = true;
				ChangeDirectory(directoryTextBox.Text) ;
			}
		}

		/// <summary>
		/// Processes view shortcuts.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			e.Handled = ProcessShortcuts(directoryTextBox, e);
		}

		/// <summary>
		/// Clip text and add tooltip when the label has been resized.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnLabelChange(object sender, System.EventArgs e)
		{
			AutoResizeLabel(directoryLabel);
		}
		#endregion

		private void AddConnectionHandlers(ExFTPConnection connection)
		{
			// {0} is the connection description, {1} the parent form's name or "?", and {2} this
			// control's name.
			logger.Debug("Adding event-handlers to {1}.{2} for connection {0}", connection.ConnectionDescription, ParentForm != null ? ParentForm.Name : "?", Name);
			connection.ServerDirectoryChanged += new FTPDirectoryEventHandler(this.OnCurrentDirectoryChanged);
			connection.CreatedDirectory += new FTPDirectoryEventHandler(this.OnServerDirectoryCreated);
			connection.DeletedDirectory += new FTPDirectoryEventHandler(this.OnServerDirectoryDeleted);
			connection.Closed += new FTPConnectionEventHandler(this.OnConnectionClose);
			connection.DirectoryListing += new FTPDirectoryListEventHandler(this.OnDirectoryListingServer);
			connection.DirectoryListed += new FTPDirectoryListEventHandler(this.OnDirectoryListed);
			connection.Uploaded += new FTPFileTransferEventHandler(this.OnUploadCompleted);
			connection.RenamedFile += new FTPFileRenameEventHandler(this.OnRename);
		}

		private void RemoveConnectionHandlers()
		{
			// This list must mirror AddConnectionHandlers exactly. Delegates built from the same
			// target and method compare equal, so each -= removes the matching subscription.
			logger.Debug("Removing event-handlers from {1}.{2} for connection {0}", Connection.ConnectionDescription, ParentForm != null ? ParentForm.Name : "?", Name);
			Connection.ServerDirectoryChanged -= new FTPDirectoryEventHandler(this.OnCurrentDirectoryChanged);
			Connection.CreatedDirectory -= new FTPDirectoryEventHandler(this.OnServerDirectoryCreated);
			Connection.DeletedDirectory -= new FTPDirectoryEventHandler(this.OnServerDirectoryDeleted);
			Connection.Closed -= new FTPConnectionEventHandler(this.OnConnectionClose);
			Connection.DirectoryListing -= new FTPDirectoryListEventHandler(this.OnDirectoryListingServer);
			Connection.DirectoryListed -= new FTPDirectoryListEventHandler(this.OnDirectoryListed);
			Connection.Uploaded -= new FTPFileTransferEventHandler(this.OnUploadCompleted);
			Connection.RenamedFile -= new FTPFileRenameEventHandler(this.OnRename);
		}
		#endregion Non-Designed Interface

		#region Public Interface
		/// <summary>
		/// Event handlers
		/// </summary>
		private event DragEventHandler dragDrop;

		/// <summary>
		/// Occurs when a drag-and-drop operation is completed (overrides default DragDrop behavior).
		/// </summary>
		[ Category("Drag Drop"),
		Description("Occurs when a drag-and-drop operation is completed (overrides default DragDrop behavior.")]
		public new event DragEventHandler DragDrop
		{
			add { dragDrop += value; }
			remove { dragDrop -= value; }
		}

		private event FTPDirectoryEventHandler directoryChanged;

		/// <summary>
		/// Occurs when the directory changes or an attempt to change the directory has failed.
		/// </summary>
		[ Category("FTP"),
		Description("Occurs when the current directory has been changed or when an attempt has failed.")]
		public event FTPDirectoryEventHandler DirectoryChanged
		{
			add { directoryChanged += value; }
			remove { directoryChanged -= value; }
		}
		#endregion

		#region Small functional utilities
		/// <summary>
		/// Refresh the file listing.
		/// </summary>
		public override void RefreshFileList() 
		{
			logger.Debug( "RefreshFileList()" );

			// The new listing arrives through the DirectoryListed event.
			if (Connection.IsConnected) 
			{
				try 
				{
					Connection.BeginGetFileInfos( null, null );
				}
				catch ( Exception ex ) 
				{
					logger.Error( 
						"Error while initiating refresh of FTPRemoteFileList", ex );
				}
			}
		}

		/// <summary>
		/// Enables or disables the control based on the supplied Boolean.
		/// </summary>
		/// <param name="bEnabled">Boolean indicating whether control should be enabled or disabled.</param>
		/// <param name="bSetCursor">Whether to set the desktop cursor.</param>
		private void EnableControl(bool bEnabled, bool bSetCursor)
		{
			if (bSetCursor)
			{
				// A wait cursor is shown while the control is disabled.
				this.Cursor = bEnabled ? Cursors.Default : Cursors.WaitCursor;   
			}
			this.Enabled = bEnabled;
		}
		#endregion
	}
}
