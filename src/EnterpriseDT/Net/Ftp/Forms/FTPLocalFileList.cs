/*
 * Shows the contents of a local folder in the inherited list view and keeps it in step with the
 * disk through a FileSystemWatcher and with an ExFTPConnection's local directory. When a
 * connection is set, the connection holds the current directory; otherwise a private field does.
 * Every directory change ends in FTPLocalFileList_LocalDirectoryChange, which updates the text
 * box, reloads the list through RefreshFileList and points the watcher at the new folder. The
 * special directory "\" stands for a root view that lists drives. Selecting a folder navigates
 * into it, selecting a file or forcing a transfer starts an upload, and text dropped on the list
 * is parsed into download requests. Rename, delete and create act on disk directly, and the
 * watcher handlers then patch the matching list items.
 */
using System;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using System.Resources;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;

namespace EnterpriseDT.Net.Ftp.Forms
{
	/// <summary>
	/// Control for viewing a local folder.
	/// </summary>
	[DefaultProperty("Connection")]
	[ToolboxBitmap(typeof(FTPLocalFileList))]
	[Obsolete("This component is no longer supported.")]
	public class FTPLocalFileList : FTPFileList
	{
		/// <summary>
		/// Shared by all instances; nearly every handler catches its exceptions and logs them here
		/// instead of letting them escape into WinForms event dispatch.
		/// </summary>
		static Logger log = Logger.GetLogger("FTPLocalFileList");

		IContainer components;
		private System.Windows.Forms.Label directoryLabel;
		private System.Windows.Forms.Button directoryButton;
		private System.Windows.Forms.TextBox directoryTextBox;
		private System.Windows.Forms.FolderBrowserDialog selectDirDialog;
		private System.IO.FileSystemWatcher fileSystemWatcher;

		#region Constructor / Dispose

		/// <summary>
		/// Constructor
		/// </summary>
		public FTPLocalFileList()
		{
			InitializeComponent();

			// Holds the text box colour saved just before it is painted red, so the next non-Enter
			// keypress can restore it.
			_errorTextBoxColor = Color.Empty;

			// Items in this list are already local, so the inherited download entry is removed;
			// downloads into this folder start only from a drop.
			itemMenu.MenuItems.Remove(downloadMenuItem);
		}
		
		/// <summary>
		/// Dispose
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				// Assigning null goes through the overridden setter, which (outside design mode)
				// unhooks this control from the old connection's events.
				if (Connection != null)
				{
					Connection = null;
				}
				// Events are stopped before the watcher is disposed, so no further callbacks are
				// marshalled onto this control.
				fileSystemWatcher.EnableRaisingEvents = false;
				fileSystemWatcher.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion Constructor / Dispose

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			ResourceManager resources = new System.Resources.ResourceManager(typeof(FTPLocalFileList));
			this.directoryLabel = new System.Windows.Forms.Label();
			this.directoryButton = new System.Windows.Forms.Button();
			this.directoryTextBox = new System.Windows.Forms.TextBox();
			this.selectDirDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.fileSystemWatcher = new System.IO.FileSystemWatcher();
			this.dirPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();
			this.SuspendLayout();
			// 
			// fileListView
			// 
			this.fileListView.Location = new System.Drawing.Point(0, 20);
			this.fileListView.Name = "fileListView";
			this.fileListView.Size = new System.Drawing.Size(321, 80);
			this.fileListView.DragDrop += new System.Windows.Forms.DragEventHandler(this.fileListView_DragDrop);
			this.fileListView.DragEnter += new System.Windows.Forms.DragEventHandler(this.fileListView_DragEnter);
			// 
			// dirPanel
			// 
			this.dirPanel.Controls.Add(this.directoryTextBox);
			this.dirPanel.Controls.Add(this.directoryButton);
			this.dirPanel.Controls.Add(this.directoryLabel);
			this.dirPanel.Location = new System.Drawing.Point(0, 0);
			this.dirPanel.Name = "DirectoryPanel";
			// 
			// directoryLabel
			// 
			this.directoryLabel.Dock = System.Windows.Forms.DockStyle.Left;
			this.directoryLabel.Location = new System.Drawing.Point(0, 0);
			this.directoryLabel.Name = "DirectoryLabel";
			this.directoryLabel.Size = new System.Drawing.Size(88, 20);
			this.directoryLabel.TabIndex = 0;
			this.directoryLabel.Text = "Local Directory:";
			this.directoryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.directoryLabel.TextChanged += new System.EventHandler(this.DirectoryLabel_TextChanged);
			// 
			// directoryButton
			// 
			this.directoryButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.directoryButton.Location = new System.Drawing.Point(265, 0);
			this.directoryButton.Name = "DirectoryButton";
			this.directoryButton.Size = new System.Drawing.Size(56, 20);
			this.directoryButton.TabIndex = 1;
			this.directoryButton.Text = "Browse";
			this.directoryButton.Click += new System.EventHandler(this.OnSelectWorkingDirectory);
			// 
			// directoryTextBox
			// 
			this.directoryTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.directoryTextBox.Location = new System.Drawing.Point(88, 0);
			this.directoryTextBox.Name = "DirectoryTextBox";
			this.directoryTextBox.Size = new System.Drawing.Size(177, 20);
			this.directoryTextBox.TabIndex = 2;
			this.directoryTextBox.Text = "";
			this.directoryTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DirectoryTextBox_KeyPress);
			this.directoryTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.DirectoryTextBox_KeyUp);
			// 
			// fileSystemWatcher
			// 
			this.fileSystemWatcher.NotifyFilter = (((System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName) 
				| System.IO.NotifyFilters.Size) 
				| System.IO.NotifyFilters.LastWrite);
			this.fileSystemWatcher.SynchronizingObject = this;
			this.fileSystemWatcher.Renamed += new System.IO.RenamedEventHandler(this.fileSystemWatcher_Renamed);
			this.fileSystemWatcher.Deleted += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Deleted);
			this.fileSystemWatcher.Created += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Created);
			this.fileSystemWatcher.Changed += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Changed);
			// 
			// FTPLocalFileList
			// 
			this.Name = "FTPLocalFileList";
			this.ParentChanged += new System.EventHandler(this.FTPLocalFileList_ParentChanged);
			this.Load += new System.EventHandler(this.FTPLocalFileList_Load);
			this.dirPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		#region Properties

		/// <summary>
		/// Get or set the back colour.
		/// </summary>
		public override Color BackColor 
		{ 
			get 
			{
				return base.BackColor; 
			}
			set 
			{
				// The button's colour is read first and written back last, so the button keeps its
				// current colour while the panel, label and control change.
				Color buttonColor = DirectoryButton.BackColor;
				dirPanel.BackColor = value; 
				DirectoryLabel.BackColor = value; 
				base.BackColor = value;
				DirectoryButton.BackColor = buttonColor;
			} 
		}

		/// <summary>
		/// Indicates whether or not items can be downloaded from the list.
		/// </summary>
		[RefreshProperties(RefreshProperties.All), 
		DefaultValue(true), 
		Description("Indicates whether or not downloading of files is permitted."), 
		CategoryAttribute("Behavior")]					
		public override bool AllowDownload 
		{
			get 
			{
				return base.AllowDownload;
			}
			set 
			{
				base.AllowDownload = value;
				// AllowDrop tracks AllowDownload because a drop onto this list is what starts
				// downloads.
				AllowDrop = value;
			}
		}

		/// <summary>
		/// Indicates whether or not upload/download/rename/delete
		/// operations are allowed for this local file item.
		/// </summary>
		[Description("Controls whether files can be renamed, "
		+"deleted or downloaded."),
		DefaultValue(false),
		RefreshProperties(RefreshProperties.All),
		CategoryAttribute("Behavior") ]
		public bool ReadOnly
		{
			get
			{
				// True only when all four permissions are off; the setter switches all four
				// together, so re-enabling any one of them makes this false again.
				return !AllowDelete && !AllowRename && !AllowDownload && !AllowDrop;
			}
			set
			{
				AllowDelete = AllowRename = AllowDownload = AllowDrop = !value;
			}
		}


		/// <summary>
		/// Used only when no connection is set; filled lazily with the process's current directory
		/// on first read.
		/// </summary>
		string _local_dir;

		string LocalDirectory
		{
			get
			{
				// With a connection, the connection owns the directory and _local_dir is ignored
				// in both directions.
				if (Connection != null)
				{ 
					return Connection.LocalDirectory;
				}
				else
				{
					if (_local_dir == null)
					{
						_local_dir = Directory.GetCurrentDirectory();
					}				
					return _local_dir;
				}
			}
			set
			{
				if (Connection != null)
				{
					Connection.LocalDirectory = value;
				}
				else
				{
					// Without a connection nothing raises LocalDirectoryChanged, so the handler is
					// called directly with old and new values; this gives the same text box, list
					// and watcher update as a connection-driven change.
					string oldValue = _local_dir;
					_local_dir = value;
					FTPLocalFileList_LocalDirectoryChange(this, new FTPDirectoryEventArgs(oldValue, _local_dir, DateTime.MinValue, null));
				}
			}
		}		
	
		/// <summary>
		/// Get or set the connection object to use.
		/// </summary>				
		[CategoryAttribute("Behavior")]
		public override ExFTPConnection Connection
		{ 
			set 
			{	
				// Reassigning the same instance returns early, so its handlers are not bound
				// twice.
				if (base.Connection == value)
				{
					return;
				}
				// RemoveEventHandlers works on the current base.Connection, so the base value must
				// be replaced only after unbinding; in design mode nothing is bound.
				if (!DesignMode)
				{
					if (base.Connection != null)
					{
						RemoveEventHandlers();				
					}
					if (value != null)
					{
						AddEventHandlers(value);
					}
				}
				base.Connection = value; 
			}
			get 
			{
				return base.Connection;
			}
		}


		/// <summary>
		/// Get or set the local directory on the workstation.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), 
		Browsable(false),
		Obsolete("Use FTPConnection.LocalDirectory")]
		public string LocalWorkingDirectory
		{
			get
			{
				return LocalDirectory;
			}
			set
			{
				LocalDirectory = value;
			}
		}

		/// <summary>
		/// The directory panel.
		/// </summary>
		[Description("Panel in which directory information is displayed."), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		CategoryAttribute("Components")]
		public Panel DirectoryPanel
		{
			get { return dirPanel; }
		}

		/// <summary>
		/// The directory label.
		/// </summary>
		[Description("Label of directory panel."), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		CategoryAttribute("Components")]
		public Label DirectoryLabel
		{
			get { return this.directoryLabel; }
		}

		/// <summary>
		/// The directory text box.
		/// </summary>
		[Description("TextBox showing directory."), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		CategoryAttribute("Components")]
		public TextBox DirectoryTextBox
		{
			get { return this.directoryTextBox; }
		}

		/// <summary>
		/// The button to show a directory browse dialog.
		/// </summary>
		[Description("Directory browse button."), 
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content), 
		CategoryAttribute("Components")]
		public Button DirectoryButton
		{
			get { return this.directoryButton; }
		}

		#endregion Visual properties

		#region Events

		/// <summary>
		/// Fires whenever the local directory changes.
		/// </summary>
		[Browsable(false), 
		EditorBrowsable(EditorBrowsableState.Never),
		Obsolete("Use FTPConnection.LocalDirectoryChanged.")]		
		public virtual event FTPDirectoryEventHandler DirectoryChanged;

		/// <summary>
		/// Raised when a drag and drop operation occurs (overrides base control
		/// functionality).
		/// </summary>
		[Category("Drag Drop"), 
		Description("Occurs when a drag-and-drop operation is completed "
		+"(overrides default DragDrop behavior.")]
		public event System.Windows.Forms.DragEventHandler DragDrop;
		
		#endregion Events

		#region Event handlers

		/// <summary>
		/// When the parent changes, adjust colours to fit.
		/// </summary>
		private void FTPLocalFileList_ParentChanged(object sender, System.EventArgs e)
		{
			try
			{
				// The label width is recalculated when the control is reparented, and the panel
				// takes its form's colour.
				AutoResizeLabel(this.DirectoryLabel);
			
				if (ParentForm != null)
				{
					dirPanel.BackColor = ParentForm.BackColor;
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void FTPLocalFileList_Load(object sender, System.EventArgs e)
		{
			if (DesignMode) {
				return;
			}

			try
			{
				// A connection whose local directory is null or missing is reset to the process's
				// current directory. That assignment raises LocalDirectoryChanged, which refreshes
				// the list, so RefreshFileList is called directly only in the other branch, which
				// also covers the case of no connection.
				if((Connection != null) && ((Connection.LocalDirectory == null) || !Directory.Exists(Connection.LocalDirectory)))
				{
					Connection.LocalDirectory = Directory.GetCurrentDirectory();
				}
				else
				{	
					RefreshFileList();
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}	

		private void FTPLocalFileList_Connected(object sender, FTPConnectionEventArgs e)
		{
			try
			{
				RefreshFileList();
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void FTPLocalFileList_LocalDirectoryChange(object sender, FTPDirectoryEventArgs e)
		{
			try
			{
				DirectoryTextBox.Text = e.NewDirectory;
				RefreshFileList();
				// The DirectoryChanged event fires only after the text box and list already show
				// the new directory.
				if (DirectoryChanged != null)
				{
					DirectoryChanged(this, e);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void fileListView_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only text payloads are accepted, which is the only format fileListView_DragDrop
			// parses.
			if(e.Data.GetDataPresent(DataFormats.Text)) 
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}

		private void fileListView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (Connection == null) {
				log.Warn("Files dropped, but connection not set.");
				return;
			}

			try
			{				
				if (AllowDownload && e.Data.GetDataPresent(DataFormats.Text)) 
				{
					// A subscriber to this control's DragDrop event replaces the default parsing
					// entirely.
					if (DragDrop != null)
					{
						DragDrop(sender, e);
					}
					else
					{
						e.Data.GetData(typeof(string));
						string files = (string) e.Data.GetData(typeof(string));
						if(files != null && files.Length > 0)
						{
							// The files string contains one item per selected file/folder in the format
							// 'F|D name;'
							foreach (string item in files.Split(';'))
							{
								// Entries shorter than three characters are skipped, which covers
								// the empty piece after a trailing ';'. Example: "F a.txt;D docs;"
								// downloads a.txt into LocalDirectory\a.txt, then downloads the
								// docs folder recursively with mask "*", and ignores the trailing
								// "". Any entry not starting with "F " is treated as a folder.
								if(item.Length >= 3)
								{
									bool isFile 	= item.StartsWith("F ");
									string name 	= item.Substring(2);
									string localDir 	= Path.Combine(LocalDirectory, name);

									if (isFile)
									{
										Connection.BeginDownloadFile(localDir, name, null, null);
									}
									else
									{
										Connection.BeginDownloadMultiple(localDir, name, "*", true, null, null);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}		

		/// <summary>
		/// On browse for local directory.
		/// </summary>
		private void OnSelectWorkingDirectory(object sender, EventArgs e)
		{
			try
			{
				// The dialog opens at the current directory; on OK the assignment goes through the
				// LocalDirectory setter, which refreshes the list.
				selectDirDialog.SelectedPath = LocalDirectory;
				if (selectDirDialog.ShowDialog(this.ParentForm) == DialogResult.OK)
				{
					try
					{
						LocalDirectory = selectDirDialog.SelectedPath;
					}
					catch (Exception ex)
					{
						log.Error(ex);
					}
				}
			}
			catch (Exception generalEx)
			{
				log.Error(generalEx);
			}
		}

		/// <summary>
		/// On hitting enter, attempt to set LocalDirectory, keypress.
		/// </summary>
		private void DirectoryTextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			try
			{
				if(e.KeyChar == '\r')
				{
					e.Handled = true;

					// If we see something like C:, then append a backslash like C:\.
					if ((DirectoryTextBox.Text.Length == 2) && (DirectoryTextBox.Text[1] == ':'))
					{
						DirectoryTextBox.Text += "\\";
					}

					// Only rooted paths to existing folders are accepted; otherwise the current
					// colour is saved and the box is painted red.
					if (Path.IsPathRooted(DirectoryTextBox.Text) &&
						Directory.Exists(DirectoryTextBox.Text))
					{
						LocalDirectory = DirectoryTextBox.Text;
					}
					else
					{
						_errorTextBoxColor = DirectoryTextBox.BackColor;
						DirectoryTextBox.BackColor = ErrorTextBoxColor;
					}
				}
				else if (DirectoryTextBox.BackColor == ErrorTextBoxColor)
				{
					DirectoryTextBox.BackColor = _errorTextBoxColor;
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		/// <summary>
		/// On keyup, process file shortcuts.
		/// </summary>		
		private void DirectoryTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Key-up handling is left to the inherited ProcessShortcuts, whose result decides
			// whether the key is consumed.
			e.Handled = ProcessShortcuts(DirectoryTextBox, e);
		}

		/// <summary>
		/// On label text change, resize the label.
		/// </summary>		
		private void DirectoryLabel_TextChanged(object sender, System.EventArgs e)
		{
			try
			{
				AutoResizeLabel(this.DirectoryLabel);
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		#endregion Event handlers

		#region File system watcher events

		/// <summary>
		/// Fires when local file system changes.
		/// </summary>
		private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			try
			{
				// The watcher's SynchronizingObject is this control, so these events arrive on the
				// UI thread and can change list items directly. Items are matched by e.Name, the
				// name relative to the watched folder.
				FTPFileListItem item = FindFileListItem(e.Name);
				if (item != null)
				{
					// The path may already be gone when the event is handled; then neither branch
					// runs and the item is left as it was.
					if (File.Exists(e.FullPath))
					{
						FileInfo file = new FileInfo(e.FullPath);			
						item.Size = file.Length;
						item.ModifiedTime = file.LastWriteTime;
					}
					else if (Directory.Exists(e.FullPath))
					{
						DirectoryInfo dir = new DirectoryInfo(e.FullPath);
						item.ModifiedTime = dir.LastWriteTime;
					}
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
		{
			try
			{
				// An entry that vanished before handling fails both checks and is not added.
				if (File.Exists(e.FullPath))
				{
					FileInfo file = new FileInfo(e.FullPath);
					fileListView.Items.Add(CreateListViewItem(file.Name, false, file.Length, file.LastWriteTime));
				}
				else if (Directory.Exists(e.FullPath))
				{
					DirectoryInfo dir = new DirectoryInfo(e.FullPath);
					ListViewItem item = fileListView.Items.Add(CreateListViewItem(dir.Name, true, 0, dir.LastWriteTime));

					// This section is for 'Create Folder' functions to automatically edit the 'label' of the 
					// created folder so the user can name it.
					if (_dirCreatePath != null && dir.FullName == _dirCreatePath.FullName)
					{
						fileListView.SelectedItems.Clear();						
						item.Selected = true;
						Application.DoEvents();
						item.BeginEdit();								
						_dirCreatePath = null;
					}
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
		{
			try
			{
				FTPFileListItem item = FindFileListItem(e.Name);
				if (item != null)
				{
					fileListView.Items.Remove(item);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			try
			{
				// The item is found by its old name, and only its displayed name changes.
				FTPFileListItem item = FindFileListItem(e.OldName);
				if (item != null)
				{
					item.FileName = e.Name;
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}
		#endregion File system watcher events

		#region Displaying the listing

		/// <summary>
		/// Renames the local file or directory.
		/// </summary>
		/// <param name="selectedItem">The selected item.</param>
		/// <param name="newName">The new name.</param>
		/// <returns>True if renamed, otherwise false</returns>
		protected override bool OnNameChange(FTPFileListItem selectedItem, string newName)
		{
			try
			{
				// Both paths are built from LocalDirectory, so the rename acts in the folder
				// currently listed; any exception is logged and returned as false.
				string oldPath = Path.Combine(LocalDirectory, selectedItem.FileInfo.Name);
				string newPath = Path.Combine(LocalDirectory, newName);
				
				if (!selectedItem.FileInfo.Dir)
				{
					File.Move(oldPath, newPath);
				}
				else
				{
					Directory.Move(oldPath, newPath);
				}
				return true;
			}
			catch (Exception ex)
			{
				log.Error(ex);
				return false;
			}
		}
					
		/// <summary>
		/// Show the menu.
		/// </summary>
		protected override void OnShowMenu(System.Drawing.Point point)
		{
			if (AllowContextMenu)
			{
				// Upload is offered only while the connection reports it is connected.
				uploadMenuItem.Enabled = Connection != null && Connection.IsConnected;										
				itemMenu.Show(this.fileListView, point);
			}
		}

		/// <summary>
		/// Refresh the file list
		/// </summary>
		public override void RefreshFileList()
		{
			if (DesignMode)
			{
				return;
			}
			
			DirectoryTextBox.Text = LocalDirectory;
			// "\" is the pseudo-root, where drives are listed instead of a folder's contents.
			DirectoryInfo dir = (LocalDirectory != "\\" ? new DirectoryInfo(LocalDirectory) : null);
			fileListView.Items.Clear();

			if (dir != null)
			{
				if (dir.Exists)
				{
					// The sorter is detached during the bulk add and restored in finally, so the
					// list is sorted once, even if enumeration throws.
					IComparer comparer = ListViewItemSorter;
					
					try
					{
						ListViewItemSorter = null; // 'Turn off' auto sorting of Items when adding to improve performance.
						
						if (ShowDirectories)
						{
							// Directories first
							DirectoryInfo parentDir = dir.Parent;
							// ".." is always added when directories are shown, even at a drive
							// root, where Parent is null and DateTime.MinValue is used as its
							// time.
							DateTime parentModified = (parentDir != null) ? parentDir.LastWriteTime : DateTime.MinValue;
							fileListView.Items.Add(CreateListViewItem("..", true, 0, parentModified));
							foreach (DirectoryInfo subdir in dir.GetDirectories())
							{
								fileListView.Items.Add(CreateListViewItem(subdir.Name, true, 0, subdir.LastWriteTime));		
							}
						}
						
						// Then files
						foreach (FileInfo file in dir.GetFiles())					
						{
							// Only files pass through the ShowFile filter; directories are never
							// filtered.
							if (ShowFile(file.Name, file.Length, file.LastWriteTime))
							{
								fileListView.Items.Add(CreateListViewItem(file.Name, false, file.Length, file.LastWriteTime));
							}
						}
					}
					finally
					{
						ListViewItemSorter = comparer; // Turn back on auto-sorting of items on insert
						log.Debug("Sorting list");										
						fileListView.Sort(); // Sort current items					
					}
				}
				else
				{
					// The list has already been cleared, so a missing folder leaves it empty;
					// callers such as the Load and directory-change handlers catch and log this.
					throw new IOException("No such directory: " + LocalDirectory);
				}
			}
			else
			{
				// Root: just show drives				
				foreach (string drive in Directory.GetLogicalDrives())
				{
					DirectoryInfo driveDir = new DirectoryInfo(drive);
					fileListView.Items.Add(CreateListViewItem(driveDir.Name, true, 0, driveDir.LastWriteTime));
				}
			}

			// The watcher follows the listed folder, but is switched off at the pseudo-root
			// because no single folder is shown there.
			if (LocalDirectory != "\\")
			{
				fileSystemWatcher.Path = LocalDirectory;
				fileSystemWatcher.EnableRaisingEvents = true;
			}
			else
			{
				fileSystemWatcher.EnableRaisingEvents = false;
			}
		}


		/// <summary>
		/// Called to select an item
		/// </summary>
		protected override void OnSelectItem(FTPFileListItem fileItem, bool forceTransfer)
		{	
			FTPFile file = fileItem.FileInfo;
			string localPath = Path.Combine(LocalDirectory, file.Name);
			
			if (file.Dir)
			{
				if(Directory.Exists(localPath))
				{
					// forceTransfer uploads the folder recursively with mask "*" instead of
					// navigating into it.
					if (forceTransfer && Connection != null)
					{
						Connection.BeginUploadMultiple(localPath, file.Name, "*", true, null, null);
					}
					// If we're dealing with the parent directory, special handling is required to survive a move from i.e.
					// 'C:\Folder' to 'C:\' as 'C:\Folder\..' translates to 'C:\' and on trying to move to 'root' on the local 
					// system, we can just set the LocalDirectory to '\'.
					else if (LocalDirectory == Path.GetPathRoot(localPath) && file.Name == "..")
					{
						LocalDirectory = "\\"; // 'Root'
					}
					else 
					{
						// In the drive list, Path.Combine("\", "C:\") returns "C:\", so selecting
						// a drive lands here and opens it.
						LocalDirectory = new DirectoryInfo(localPath).FullName;
					}
				}
				else
				{
					// A folder entry whose path no longer exists sends the view back to the drive
					// list.
					LocalDirectory = "\\"; // 'Root'
				}

			}
			else
			{
				// A file is uploaded only if a connection is set, the file still exists and
				// uploads are allowed.
				if(Connection != null && !file.Dir && File.Exists(localPath) && AllowUpload)
				{
					Connection.BeginUploadFile(localPath, Path.GetFileName(localPath),null, null);
				}
			}
		}
		

		/// <summary>
		/// Called to delete an item
		/// </summary>
		protected override void OnDeleteItem(FTPFileListItem fileItem)
		{
			// Exceptions are not caught here and reach the caller. Folders are deleted
			// recursively, and the item is removed at once, so the watcher's later Deleted event
			// finds nothing to remove.
			if (!fileItem.FileInfo.Dir)
			{
				File.Delete(Path.Combine(LocalDirectory, fileItem.FileInfo.Name));			
			}
			else
			{
				Directory.Delete(Path.Combine(LocalDirectory, fileItem.FileInfo.Name), true);			
			}
			
			fileListView.Items.Remove(fileItem);	
		}

		DirectoryInfo _dirCreatePath;

		/// <summary>
		/// Called to create a directory
		/// </summary>
		protected override void OnCreateDirectory(string name)
		{
			try
			{
				string path = Path.Combine(LocalDirectory, name);		
				// Records the new folder so fileSystemWatcher_Created can start label editing on
				// it; failures are shown to the user instead of being logged.
				_dirCreatePath = Directory.CreateDirectory(path);				
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Cannot create folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Gets the OLE drag-and-drop data for the given files.
		/// </summary>
		/// <param name="items">The items</param>
		/// <returns>The data object to drag</returns>
		protected override IDataObject GetDragData(FTPFileListItem[] items)
		{
			try
			{
				// No drag data is produced when uploads are not allowed.
				if (!AllowUpload)
				{
					return null;
				}

				ArrayList targetPaths = new ArrayList();
				foreach (FTPFileListItem item in items)
				{
					string targetPath = Path.Combine(LocalDirectory, item.FileInfo.Name);
					targetPaths.Add(targetPath);
				}
			
				// Full local paths are offered as a standard FileDrop list of strings.
				return new DataObject(DataFormats.FileDrop, targetPaths.ToArray(typeof(string)));
			}
			catch (Exception ex)
			{
				log.Error(ex);
				return null;
			}
		}

		#endregion Displaying the listing

		#region Event binding

		/// <summary> 
		/// Bind to events on <paramref name="value"/>.
		/// </summary>
		/// <param name="value">The new object.</param>
		private void AddEventHandlers(ExFTPConnection value)
		{
			// The log entry names the connection, form and control so binding and unbinding can be
			// matched in the log.
			log.Debug("Adding event-handlers to {1}.{2} for connection {0}", value.GetInstanceId(), (ParentForm!=null?ParentForm.Name:"?"), Name);
			
			value.Connected +=new FTPConnectionEventHandler(FTPLocalFileList_Connected);
			value.LocalDirectoryChanged +=new FTPDirectoryEventHandler(FTPLocalFileList_LocalDirectoryChange);
		}

		/// <summary> 
		/// Unbind event handlers on the <see cref="Connection"/>
		/// </summary>
		private void RemoveEventHandlers()
		{			
			log.Debug("Removing event-handlers from {1}.{2} for connection {0}", Connection.GetInstanceId(), (ParentForm!=null?ParentForm.Name:"?"), Name);

			// Removing a new delegate works because delegates compare by target and method; this
			// must run while Connection still returns the old connection.
			Connection.Connected -= new FTPConnectionEventHandler(FTPLocalFileList_Connected);
			Connection.LocalDirectoryChanged -= new FTPDirectoryEventHandler(FTPLocalFileList_LocalDirectoryChange);
		}
		#endregion

		/// <summary>
		/// The text box colour before an error was shown.
		/// Used to undo the color change in the TextBox
		/// </summary>
		private Color _errorTextBoxColor;		
		/// <summary>
		/// Serves both as the error paint colour and as the marker that DirectoryTextBox_KeyPress
		/// compares against to detect the error state.
		/// </summary>
		private static Color ErrorTextBoxColor = Color.Red;
	}
}
