using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Forms 
{
	/// <summary>
	/// <b>This class has been deprecated.</b> File-transfer is now possible by simply drag-and-dropping
	/// files as required.
	/// 
	/// <p>User-control which displays a list of files on a remote FTP server and overlays information
	/// about what action is required to synchronize the list with that of a local file-system.</p>
	/// 
	/// <p>This class is extremely flexible and uses a number of delegates and properties to determine
	/// what actions are required and check which files are displayed.</p>
	/// </summary>
	[Obsolete("This component is no longer supported.")]
	public class FTPSynchronizeView : FTPControl
	{
		private static Logger log = Logger.GetLogger("FTPFileList");
        #region Construction

        /// <exclude/>
		public FTPSynchronizeView()
		{
			dateFormat = "g";

			direction = TransferDirection.UPLOAD;
			ignoreCase = true;
			realTimeUpdate = true;

			syncPairActions = new Hashtable();
			messages = new Messages();

            InitializeComponent();

			syncList.ListViewItemSorter = new ColumnSorter();
			syncList.MouseUp += new MouseEventHandler(syncList_MouseUp);
			
			directionButton.ImageIndex = (direction == TransferDirection.UPLOAD ? 1 : 0);
		}

		private void syncList_MouseUp(object sender, MouseEventArgs e)
		{
			if(ItemClick != null)
			{
				// The click point passed to handlers is relative to this control, while the item
				// is looked up with the list's own coordinates.
				Point point = PointToClient(syncList.PointToScreen(new Point(e.X, e.Y)));
				FTPSynchronizeViewItem item = (FTPSynchronizeViewItem)syncList.GetItemAt(e.X, e.Y);
				ItemClick(this, new FTPSyncItemClickEventArgs(point, e.Button, e.Clicks, item));
			}
		}

		/// <summary>
		/// Clean-up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null) 
				{
					components.Dispose();
				}
				// The connection is set to null through the property, which also detaches this
				// control's event handlers from it.
				if(Connection != null)
				{
					Connection = null;
				}
			} 
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FTPSynchronizeView));
			this.syncList = new System.Windows.Forms.ListView();
			this.columnFileName = new System.Windows.Forms.ColumnHeader();
			this.columnMatch = new System.Windows.Forms.ColumnHeader();
			this.columnAction = new System.Windows.Forms.ColumnHeader();
			this.columnLocalDate = new System.Windows.Forms.ColumnHeader();
			this.columnRemoteDate = new System.Windows.Forms.ColumnHeader();
			this.columnLocalSize = new System.Windows.Forms.ColumnHeader();
			this.columnRemoteSize = new System.Windows.Forms.ColumnHeader();
			this.controlPanel = new System.Windows.Forms.Panel();
			this.synchronizeButton = new System.Windows.Forms.Button();
			this.dirPanel = new System.Windows.Forms.Panel();
			this.remoteDirPanel = new System.Windows.Forms.Panel();
			this.remoteDir = new System.Windows.Forms.TextBox();
			this.remoteDirLabel = new System.Windows.Forms.Label();
			this.directionButton = new System.Windows.Forms.Button();
			this.buttonImages = new System.Windows.Forms.ImageList(this.components);
			this.localDirPanel = new System.Windows.Forms.Panel();
			this.localDir = new System.Windows.Forms.TextBox();
			this.localDirLabel = new System.Windows.Forms.Label();
			this.warningLabel = new System.Windows.Forms.Label();
			this.watcher = new System.IO.FileSystemWatcher();
			this.updateTimer = new System.Windows.Forms.Timer(this.components);
			this.controlPanel.SuspendLayout();
			this.dirPanel.SuspendLayout();
			this.remoteDirPanel.SuspendLayout();
			this.localDirPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.watcher)).BeginInit();
			this.SuspendLayout();
			// 
			// syncList
			// 
			this.syncList.CheckBoxes = true;
			this.syncList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.columnFileName,
																					   this.columnMatch,
																					   this.columnAction,
																					   this.columnLocalDate,
																					   this.columnRemoteDate,
																					   this.columnLocalSize,
																					   this.columnRemoteSize});
			this.syncList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.syncList.Enabled = false;
			this.syncList.FullRowSelect = true;
			this.syncList.Location = new System.Drawing.Point(0, 42);
			this.syncList.Name = "syncList";
			this.syncList.Size = new System.Drawing.Size(697, 166);
			this.syncList.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.syncList.TabIndex = 0;
			this.syncList.View = System.Windows.Forms.View.Details;
			this.syncList.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.syncList_ColumnClick);
			this.syncList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.syncList_ItemCheck);
			this.syncList.Resize += new System.EventHandler(this.syncList_Resize);
			// 
			// columnFileName
			// 
			this.columnFileName.Text = "Filename";
			this.columnFileName.Width = 111;
			// 
			// columnMatch
			// 
			this.columnMatch.Text = "Match";
			this.columnMatch.Width = 87;
			// 
			// columnAction
			// 
			this.columnAction.Text = "Action";
			this.columnAction.Width = 66;
			// 
			// columnLocalDate
			// 
			this.columnLocalDate.Text = "Local Date";
			this.columnLocalDate.Width = 125;
			// 
			// columnRemoteDate
			// 
			this.columnRemoteDate.Text = "Remote Date";
			this.columnRemoteDate.Width = 125;
			// 
			// columnLocalSize
			// 
			this.columnLocalSize.Text = "Local Size";
			this.columnLocalSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.columnLocalSize.Width = 77;
			// 
			// columnRemoteSize
			// 
			this.columnRemoteSize.Text = "Remote Size";
			this.columnRemoteSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.columnRemoteSize.Width = 77;
			// 
			// controlPanel
			// 
			this.controlPanel.BackColor = System.Drawing.SystemColors.Control;
			this.controlPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.controlPanel.Controls.Add(this.synchronizeButton);
			this.controlPanel.Controls.Add(this.dirPanel);
			this.controlPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlPanel.Location = new System.Drawing.Point(0, 16);
			this.controlPanel.Name = "controlPanel";
			this.controlPanel.Size = new System.Drawing.Size(697, 26);
			this.controlPanel.TabIndex = 1;
			this.controlPanel.Resize += new System.EventHandler(this.controlPanel_Resize);
			// 
			// synchronizeButton
			// 
			this.synchronizeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.synchronizeButton.Enabled = false;
			this.synchronizeButton.Location = new System.Drawing.Point(614, 0);
			this.synchronizeButton.Name = "sync";
			this.synchronizeButton.Size = new System.Drawing.Size(79, 22);
			this.synchronizeButton.TabIndex = 7;
			this.synchronizeButton.Text = "Synchronize";
			this.synchronizeButton.Click += new System.EventHandler(this.synchronizeButton_Click);
			// 
			// dirPanel
			// 
			this.dirPanel.BackColor = System.Drawing.SystemColors.Control;
			this.dirPanel.Controls.Add(this.remoteDirPanel);
			this.dirPanel.Controls.Add(this.directionButton);
			this.dirPanel.Controls.Add(this.localDirPanel);
			this.dirPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dirPanel.Location = new System.Drawing.Point(0, 0);
			this.dirPanel.Name = "dirPanel";
			this.dirPanel.Size = new System.Drawing.Size(693, 22);
			this.dirPanel.TabIndex = 9;
			// 
			// remoteDirPanel
			// 
			this.remoteDirPanel.BackColor = System.Drawing.SystemColors.Control;
			this.remoteDirPanel.Controls.Add(this.remoteDir);
			this.remoteDirPanel.Controls.Add(this.remoteDirLabel);
			this.remoteDirPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.remoteDirPanel.DockPadding.Top = 4;
			this.remoteDirPanel.Location = new System.Drawing.Point(326, 0);
			this.remoteDirPanel.Name = "remoteDirPanel";
			this.remoteDirPanel.Size = new System.Drawing.Size(367, 22);
			this.remoteDirPanel.TabIndex = 5;
			// 
			// remoteDir
			// 
			this.remoteDir.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.remoteDir.Dock = System.Windows.Forms.DockStyle.Fill;
			this.remoteDir.Location = new System.Drawing.Point(95, 4);
			this.remoteDir.Name = "remoteDir";
			this.remoteDir.ReadOnly = true;
			this.remoteDir.Size = new System.Drawing.Size(272, 13);
			this.remoteDir.TabIndex = 3;
			this.remoteDir.TabStop = false;
			this.remoteDir.Text = "";
			// 
			// remoteDirLabel
			// 
			this.remoteDirLabel.AutoSize = true;
			this.remoteDirLabel.Dock = System.Windows.Forms.DockStyle.Left;
			this.remoteDirLabel.Location = new System.Drawing.Point(0, 4);
			this.remoteDirLabel.Name = "remoteDirLabel";
			this.remoteDirLabel.Size = new System.Drawing.Size(95, 16);
			this.remoteDirLabel.TabIndex = 2;
			this.remoteDirLabel.Text = "Remote Directory:";
			this.remoteDirLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// warningLabel
			// 
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.Dock = System.Windows.Forms.DockStyle.Top;
			this.warningLabel.ForeColor = System.Drawing.Color.Red;
			this.warningLabel.Location = new System.Drawing.Point(0, 0);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(697, 16);
			this.warningLabel.TabIndex = 8;
			this.warningLabel.Text = "FTP Connection property not set";
			this.warningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.warningLabel.Visible = false;
			// 
			// directionButton
			// 
			this.directionButton.Dock = System.Windows.Forms.DockStyle.Left;
			this.directionButton.ImageIndex = 0;
			this.directionButton.ImageList = this.buttonImages;
			this.directionButton.Location = new System.Drawing.Point(304, 0);
			this.directionButton.Name = "directionButton";
			this.directionButton.Size = new System.Drawing.Size(22, 22);
			this.directionButton.TabIndex = 9;
			this.directionButton.Click += new System.EventHandler(this.directionButton_Click);
			// 
			// buttonImages
			// 
			this.buttonImages.ImageSize = new System.Drawing.Size(12, 12);
			this.buttonImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("buttonImages.ImageStream")));
			this.buttonImages.TransparentColor = System.Drawing.Color.White;
			// 
			// localDirPanel
			// 
			this.localDirPanel.BackColor = System.Drawing.SystemColors.Control;
			this.localDirPanel.Controls.Add(this.localDir);
			this.localDirPanel.Controls.Add(this.localDirLabel);
			this.localDirPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.localDirPanel.DockPadding.Top = 4;
			this.localDirPanel.Location = new System.Drawing.Point(0, 0);
			this.localDirPanel.Name = "localDirPanel";
			this.localDirPanel.Size = new System.Drawing.Size(304, 22);
			this.localDirPanel.TabIndex = 4;
			// 
			// localDir
			// 
			this.localDir.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.localDir.Dock = System.Windows.Forms.DockStyle.Fill;
			this.localDir.Location = new System.Drawing.Point(83, 4);
			this.localDir.Name = "localDir";
			this.localDir.ReadOnly = true;
			this.localDir.Size = new System.Drawing.Size(221, 13);
			this.localDir.TabIndex = 1;
			this.localDir.TabStop = false;
			this.localDir.Text = "";
			// 
			// localDirLabel
			// 
			this.localDirLabel.AutoSize = true;
			this.localDirLabel.Dock = System.Windows.Forms.DockStyle.Left;
			this.localDirLabel.Location = new System.Drawing.Point(0, 4);
			this.localDirLabel.Name = "localDirLabel";
			this.localDirLabel.Size = new System.Drawing.Size(83, 16);
			this.localDirLabel.TabIndex = 0;
			this.localDirLabel.Text = "Local Directory:";
			this.localDirLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// watcher
			// 
			this.watcher.EnableRaisingEvents = true;
			this.watcher.NotifyFilter = ((System.IO.NotifyFilters)((((System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName) 
				| System.IO.NotifyFilters.Size) 
				| System.IO.NotifyFilters.LastWrite)));
			this.watcher.SynchronizingObject = this;
			this.watcher.Deleted += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Deleted);
			this.watcher.Renamed += new System.IO.RenamedEventHandler(this.fileSystemWatcher_Renamed);
			this.watcher.Changed += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Changed);
			this.watcher.Created += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Created);
			// 
			// updateTimer
			// 
			this.updateTimer.Interval = 200;
			this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
			// 
			// FTPSynchronizeView
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.syncList);
			this.Controls.Add(this.controlPanel);
			this.Controls.Add(this.warningLabel);
			this.Name = "FTPSynchronizeView";
			this.Size = new System.Drawing.Size(697, 208);
			this.Load += new System.EventHandler(this.FTPSynchronizeView_Load);
			this.controlPanel.ResumeLayout(false);
			this.dirPanel.ResumeLayout(false);
			this.remoteDirPanel.ResumeLayout(false);
			this.localDirPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.watcher)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#endregion

		#region State and variables

		private string dateFormat;
		private TransferDirection direction;
		private bool ignoreCase;
		private bool ignoreDate;
		private bool remoteAbsent;
		private bool localAbsent;
		private bool updateFromRemote;
		private bool realTimeUpdate;
		private bool ignoreSameDate;
		private bool syncLocalDateAfterDownload;

		private FTPFile[] remoteFiles;
		private FTPFileSyncPair[] syncPairs;
		private FTPFilterType filterType;
		private bool excludeFilesInFilter;
		private string syncFilter;
		private Regex[] filterPatterns;
		private FTPFileSyncPair dirtyPair;
		private bool syncFailed;
		private Hashtable syncPairActions;
		private Messages messages;

		private IContainer components;
		private System.Windows.Forms.ListView syncList;
		private System.Windows.Forms.ColumnHeader columnFileName;
		private System.Windows.Forms.ColumnHeader columnMatch;
		private System.Windows.Forms.ColumnHeader columnLocalDate;
		private System.Windows.Forms.ColumnHeader columnRemoteDate;
		private System.Windows.Forms.ColumnHeader columnLocalSize;
		private System.Windows.Forms.ColumnHeader columnRemoteSize;
		private System.Windows.Forms.TextBox localDir;
		private System.Windows.Forms.Label localDirLabel;
		private System.Windows.Forms.TextBox remoteDir;
		private System.Windows.Forms.Label remoteDirLabel;
		private System.Windows.Forms.Label warningLabel;
		private System.Windows.Forms.ColumnHeader columnAction;
		private System.IO.FileSystemWatcher watcher;
		private System.Windows.Forms.Timer updateTimer;
		private System.Windows.Forms.Panel controlPanel;
		private System.Windows.Forms.Panel dirPanel;
		private System.Windows.Forms.Panel remoteDirPanel;
		private System.Windows.Forms.Panel localDirPanel;
		private System.Windows.Forms.Button directionButton;
		private System.Windows.Forms.ImageList buttonImages;
		private System.Windows.Forms.Button synchronizeButton;
		#endregion

		#region Properties

		/// <summary>
		/// Background-images are not supported in this control.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override System.Drawing.Image BackgroundImage {
			get { return base.BackgroundImage; }
			set { base.BackgroundImage = value; }
		}

		/// <summary>
		/// Get and set whether check-boxes are displayed.  This has the same behaviour as the
		/// corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Appearance")]
		[DefaultValue(true)]
		[Description("Determines whether or not check-boxes are displayed.")]
		public bool CheckBoxes
		{
			get { return syncList.CheckBoxes; }
			set { syncList.CheckBoxes = value; }
		}

		/// <summary>
		/// Get and set the date-format used to display dates (default='g').
		/// </summary>
		[Category("Appearance")]
		[DefaultValue("g")]
		[Description("Format of all dates displayed.")]
		public string DateFormat
		{
			get { return dateFormat; }
			set 
			{
				if(dateFormat != value)
				{
					dateFormat = value;
				}
			}
		}

		/// <summary>
		/// Determines whether full rows are selectable (true) or just the file-name (false).
		/// </summary>
		[Category("Appearance")]
		[DefaultValue(false)]
		[Description("Determines whether full rows are selectable (true) or just the file-name (false).")]
		public bool FullRowSelect
		{
			get { return syncList.FullRowSelect; }
			set { syncList.FullRowSelect = value; }
		}

		/// <summary>
		/// Get and set whether grid-lines are displayed.  This has the same behaviour as the corresponding
		/// property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Appearance")]
		[DefaultValue(false)]
		[Description("Displays lines around items when View=Details.")]
		public bool GridLines
		{
			get { return syncList.GridLines; }
			set { syncList.GridLines = value; }
		}

		/// <summary>
		/// Get and set the background color of the control.
		/// </summary>
		[Category("Appearance")]
		[Description("Background color of the file-list.")]
		public Color ListBackColor
		{
			get { return syncList.BackColor; }
			set { syncList.BackColor = value; }
		}

		/// <summary>
		/// Get and set the editable text.  This has the same behaviour as the corresponding
		/// property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text 
		{
			get { return base.Text; }
			set 
			{ 
				base.Text = value;
				syncList.Text = value;
			}
		}

		/// <summary>
		/// Determines the user-action required to select a file.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(ItemActivation.Standard)]
		[Description("Determines the user-action required to select a file.")]
		public ItemActivation Activation
		{
			get { return syncList.Activation; }
			set { syncList.Activation = value; }
		}

		/// <summary>
		/// Determines whether or not the user is allowed to reorder columns.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(false)]
		[Description("Determines whether or not the user is allowed to reorder columns.")]
		public bool AllowColumnReorder
		{
			get { return syncList.AllowColumnReorder; }	
			set { syncList.AllowColumnReorder = value; }
		}

		/// <summary>
		/// Drag-and-drop functions are not currently supported by this control.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override bool AllowDrop
		{
			get { return false; }
			set {  }
		}

		/// <summary>
		/// Get and set the FTP connection used for this control.
		/// </summary>
		[Category("Behavior")]
        [DefaultValue(null)]
		[Editor(typeof(ConnectionEditors.ConnectionEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[Description("FTP connection to use for FTP operations.")]
		public override ExFTPConnection Connection 
		{
			get { return base.Connection; }
			set 
			{
				// Assigning the same connection again does nothing, so event handlers are never
				// hooked twice.
				if(Connection == value) return;

				// unhook event-handlers
				if(!DesignMode)
				{
					// Handlers are removed before base.Connection changes, because
					// RemoveEventHandlers detaches them from the current Connection property.
					if(Connection != null)
					{
						RemoveEventHandlers();
					}
					// hook event-handlers
					if(value != null)
					{
						AddEventHandlers(value);
					}
				}
				// assign connection.
				base.Connection = value;
				// In design mode, the red warning label shows whether a connection has been
				// assigned.
				if(DesignMode)
				{
					warningLabel.Visible = (Connection == null);
					warningLabel.BringToFront();
				}
				// sync ui for current connection.
				if(Connection != null)
				{
					// The connection is given this control as its parent. The local directory box
					// is filled at once, because no LocalDirectoryChanged event has been raised
					// for it yet.
					Connection.ParentControl = this;
					localDir.Text = Connection.LocalDirectory != null ? Connection.LocalDirectory : "";
				}
			}
		}

		/// <summary>
		/// Determines whether headers are orientated vertically or interpolated with the list. This has the same
		/// behaviour as the corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(ColumnHeaderStyle.Clickable)]
		[Description("Style of headers used when View=Details.")]
		public ColumnHeaderStyle HeaderStyle
		{
			get { return syncList.HeaderStyle; }
			set { syncList.HeaderStyle = value; }
		}

		/// <summary>
		/// Determines whether highlighting is removed when the control loses focus.  This has the same behaviour
		/// as the corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Determines whether highlighting is removed when the control loses focus.")]
		public bool HideSelection
		{
			get { return syncList.HideSelection; }
			set { syncList.HideSelection = value; }
		}

		/// <summary>
		/// Determines whether or not files may be selected by hovering over them with the mouse.  This has the same
		/// behaviour as the corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(false)]
		[Description("Determines whether or not files may be selected by hovering over them with the mouse.")]
		public bool HoverSelection
		{
			get { return syncList.HoverSelection; }
			set { syncList.HoverSelection = value; }
		}

		/// <summary>
		/// Determines whether or not multiple files may be selected at any one time.  This has the same
		/// behaviour as the corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Determines whether or not multiple files may be selected.")]
		public bool MultiSelect
		{
			get { return syncList.MultiSelect; }
			set { syncList.MultiSelect = value; }
		}

		/// <summary>
		/// Determines whether or not scroll-bars should be displayed.  This has the same behaviour as
		/// the corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Determines whether or not scroll-bars will be displayed.")]
		public bool Scrollable
		{
			get { return syncList.Scrollable; }
			set { syncList.Scrollable = value; }
		}

		/// <summary>
		/// Indices of the items currently selected in the listing.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ListView.SelectedIndexCollection SelectedIndices
		{
			get { return syncList.SelectedIndices; }
		}

		/// <summary>
		/// Get and set whether the control-panel is visible.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Should controls be shown.")]
		public bool ShowControlPanel
		{
			get { return controlPanel.Visible; }
			set { controlPanel.Visible = value; }
		}

		/// <summary>
		/// Get and set whether the direction button is visible.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Controls visibility of the direction button.")]
		public bool ShowDirectionButton
		{
			get { return directionButton.Visible; }
			set { directionButton.Visible = value; }
		}

		/// <summary>
		/// Get and set whether the synchronize button is visible.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(true)]
		[Description("Controls visibility of the synchronize button.")]
		public bool ShowSynchronizeButton
		{
			get { return synchronizeButton.Visible; }
			set { synchronizeButton.Visible = value; }
		}

		/// <summary>
		/// Get and set the sorting order used for files.  This has the same behaviour as the
		/// corresponding property in <see cref="T:System.Windows.Forms.ListView"/>.
		/// </summary>
		[Category("Behavior")]
		[DefaultValue(SortOrder.Ascending)]
		[Description("Order in which files should be sorted.")]
		public SortOrder Sorting
		{
			get { return syncList.Sorting; }
			set { syncList.Sorting = value; }
		}

		/// <summary>
		/// Get the messages which are displayed in this control.
		/// </summary>
		[Category("Behavior")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Messages displayed to users.")]
		public Messages UserMessages
		{
			get { return messages; }
		}

		/// <summary>
		/// Get and set the direction of any synchronization being performed.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(TransferDirection.UPLOAD)]
		[Description("Controls the direction of synchronization.")]
		public TransferDirection Direction
		{
			get { return direction; }
			set
			{
				if(Direction != value)
				{
					direction = value;
					
					if(realTimeUpdate)
					{
						UpdateView();
					}

					// Image 1 is shown for upload and image 0 for download. The constructor uses
					// the same mapping.
					directionButton.ImageIndex = (value == TransferDirection.UPLOAD ? 1 : 0);
				}
			}
		}

		/// <summary>
		/// Get and set whether or not case should be ignored when trying to
		/// determine whether the local and remote file-systems contain files
		/// of the same name.  The comparison is only performed on the file-name
		/// and is unaffected by the Standard/Detailed view-format.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(true)]
		[Description("Determines whether or not case is ignored when matching file-names.")]
		public bool IgnoreCase
		{
			get { return ignoreCase; }
			set
			{
				if(IgnoreCase != value)
				{
					// Patterns are rebuilt only if a filter exists. The new value is passed in
					// explicitly because the field is assigned after this call.
					if(filterPatterns != null)
					{
						filterPatterns = GetPatterns(syncFilter, filterType, value);
					}
					ignoreCase = value;;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Controls whether the filter is an inclusion-filter or an exclusion-filter.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Controls whether the filter is an inclusion-filter or an exclusion-filter.")]
		public bool ExcludeFilesInFilter
		{
			get { return excludeFilesInFilter; }
			set
			{
				if(ExcludeFilesInFilter != value)
				{
					excludeFilesInFilter = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}
		/// <summary>
		/// Controls whether the <see cref="P:EnterpriseDT.Net.Ftp.Forms.FTPSynchronizeView.FileNameFilter"/> should
		/// be interpreted as a wildcard string or a regular-expression.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(FTPFilterType.Wildcard)]
		[Description("Controls whether the FileNameFilter should be interpreted as a wildcard string or a regular expression.")]
		public FTPFilterType FilterType
		{
			get { return filterType; }
			set
			{
				if(FilterType != value)
				{
					// The new filter type is passed in directly for the same reason as in
					// IgnoreCase: the field is updated afterwards.
					if(filterPatterns != null)
					{
						filterPatterns = GetPatterns(syncFilter, value, ignoreCase);
					}
					filterType = value;;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set a comma-separated list of wildcard or regular-expressions determining which
		/// file-names are checked for synchronization.  
		/// For matches based on a wildcard string, use:
		///		"?" to match on any single character
		///		"*" to match on zero or more characters
		///	For matches based on a regular expression, please see the
		///	 <see cref="T:System.Text.RegularExpressions.Regex">Regex</see> class.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(null)]
		[Description("Comma-separated list of wildcard or regular expressions determining which files are displayed.")]
		public string FileNameFilter
		{
			get { return syncFilter; }
			set
			{
				if(FileNameFilter != value)
				{
					// A null or blank filter clears the patterns, so every file passes TestFilter.
					if(value != null && value.Trim() != "")
					{
						filterPatterns = GetPatterns(value, filterType, ignoreCase);
					}
					else
					{
						filterPatterns = null;
					}

					syncFilter = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set whether or not dates are used when comparing files.  If dates are
		/// not compared then all files with the same name are considered to be synchronized.
		/// If files have the same name but different sizes, then the source file will be
		/// transferred.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Controls whether or not dates are taken into consideration when performing file comparisons.")]
		public bool IgnoreDate
		{
			get { return ignoreDate; }
			set
			{
				if(IgnoreDate != value)
				{
					ignoreDate = value;
					
					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set whether to only select files which do not exist in the target
		/// file-system. 
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("If TransferNewOnly is set then only files that do not exist on the target file-system will be considered.")]
		public bool TransferNewOnly
		{
			get { return remoteAbsent; }
			set
			{
				if(TransferNewOnly != value)
				{
					remoteAbsent = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set whether to only select files which already exist in both the source
		/// and target file-systems.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("If TransferMatchingOnly is set then only files that exist both on the source and target file-systems will be considered.")]
		public bool TransferMatchingOnly
		{
			get { return localAbsent; }
			set
			{
				if(TransferMatchingOnly != value)
				{
					localAbsent = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set the update-from-remote flag.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("When set, this flag will advise that if a file exists on the target but not on the source then that file should be deleted.")]
		public bool DeleteIfSourceAbsent
		{
			get { return updateFromRemote; }
			set
			{
				if(DeleteIfSourceAbsent != value)
				{
					updateFromRemote = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// Get and set whether the file-view should update itself in response to file-level events.
		/// Normally the file-view should update to reflect changes in the file-system.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(true)]
		[Description("Causes FTPSynchronizeView to be updated automatically when its FTP connection notified of changes.")]
		public bool RealTimeUpdate
		{
			get { return realTimeUpdate; }
			set 
			{ 
				if(RealTimeUpdate != value)
				{
					realTimeUpdate = value;
				}
			}
		}

		/// <summary>
		/// Controls whether files are displayed which do not require any action.  If
		/// true, then only files requiring synchronization are displayed.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Prevents files which are up-to-date to be excluded from the list.")]
		public bool HideNoAction
		{
			get { return ignoreSameDate; }
			set
			{
				if(HideNoAction != value)
				{
					ignoreSameDate = value;

					if(realTimeUpdate)
					{
						UpdateView();
					}
				}
			}
		}

		/// <summary>
		/// When synchronizing files downloaded to the client system, should the last
		/// modified time be sync-ed with that of corresponding file on the server.
		/// </summary>
		[Category("Synchronization")]
		[DefaultValue(false)]
		[Description("Causes the local date to be set to that of the remote file after download.")]
		public bool SyncLocalDateAfterDownload
		{
			get { return syncLocalDateAfterDownload; }
			set
			{
				syncLocalDateAfterDownload = value;
			}
		}

		#endregion

		#region Publicly accessible controls

		/// <summary>
		/// Label indicating the text-box next to it is the local directory.
		/// </summary>		
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Label next to the local directory.")]
		public Label LocalDirLabel
		{
			get { return localDirLabel; }
		}


		/// <summary>
		/// Text-box indicating the current local directory.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Text-box which displays the local directory.")]
		public TextBox LocalDirTextBox 
		{
			get { return localDir; }
		}
		/// <summary>
		/// Label indicating the text-box next to it is the remote directory.
		/// </summary>		
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Label next to the remote directory.")]
		public Label RemoteDirLabel 
		{
			get { return remoteDirLabel; }
		}

		/// <summary>
		/// Text-box indicating the current remote directory.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Text-box which displays the remote directory.")]
		public TextBox RemoteDirTextBox 
		{
			get { return remoteDir; }
		}

		/// <summary>
		/// Button which controls the direction.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Button which controls the direction.")]
		public System.Windows.Forms.Button DirectionButton
		{
			get { return directionButton; }
		}

		/// <summary>
		/// File-name column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("File-name column.")]
		public ColumnHeader ColumnFileName
		{
			get { return columnFileName; }
		}

		/// <summary>
		/// Match column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Match column.")]
		public ColumnHeader ColumnMatch
		{
			get { return columnMatch; }
		}

		/// <summary>
		/// Action column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Action column.")]
		public ColumnHeader ColumnAction
		{
			get { return columnAction; }
		}


		/// <summary>
		/// Local date column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Local date column.")]
		public ColumnHeader ColumnLocalDate
		{
			get { return columnLocalDate; }
		}

		/// <summary>
		/// Remote date column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Remote date column.")]
		public ColumnHeader ColumnRemoteDate
		{
			get { return columnRemoteDate; }
		}

		/// <summary>
		/// Local size column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Local size column.")]
		public ColumnHeader ColumnLocalSize
		{
			get { return columnLocalSize; }
		}

		/// <summary>
		/// Remote size column.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Remote size column.")]
		public ColumnHeader ColumnRemoteSize
		{
			get { return columnRemoteSize; }
		}

		/// <summary>
		/// Synchronize button.
		/// </summary>
		[Category("Components")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Button which triggers synchronization.")]
		public Button SynchronizeButton
		{
			get { return synchronizeButton; }
		}

		/// <summary>
		/// Indices of the currently checked items.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.CheckedIndexCollection CheckedIndices
		{
			get { return syncList.CheckedIndices; }
		}

		/// <summary>
		/// Currently checked items.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.CheckedListViewItemCollection CheckedItems
		{
			get { return syncList.CheckedItems; }
		}

		/// <summary>
		/// Collection of columns.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.ColumnHeaderCollection Columns
		{
			get { return syncList.Columns; }
		}
		
		/// <summary>
		/// Items contained within the view.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.ListViewItemCollection Items
		{
			get { return syncList.Items; }
		}
		/// <summary>
		/// <see cref="T:System.Collections.IComparer">Comparer</see> used to sort items in the list.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IComparer ListViewItemSorter
		{
			get { return syncList.ListViewItemSorter; }
			set { syncList.ListViewItemSorter = value; }
		}

		/// <summary>
		/// Item displayed at the top of the list.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListViewItem TopItem
		{
			get { return syncList.TopItem; }
		}

		#endregion

		#region Public Event Interface

		/// <summary>
		/// Occurs when two files need to be compared.
		/// </summary>
		[Category("Synchronization")]
		[Description("Called when two files need to be compared.  Allows developer to override the default file-comparison algorithm.")]
		public event FTPCompareEventHandler CompareFiles;

		/// <summary>
		/// Occurs when synchronization is about to begin.
		/// </summary>
		[Category("Synchronization")]
		[Description("Occurs immediately before synchronization is about to begin.")]
		public event CancelEventHandler Synchronizing;

		/// <summary>
		/// Occurs when synchronization has been completed.
		/// </summary>
		[Category("Synchronization")]
		[Description("Occurs when synchronization is complete.")]
		public event EventHandler Synchronized;

		/// <summary>
		/// Occurs when an item in the list is clicked.
		/// </summary>
		[Category("Action")]
		[Description("Occurs when an item in the list is clicked.")]
		public event FTPSyncItemClickEventHandler ItemClick;

		/// <summary>
		/// Occurs when the selected index has been changed.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the selected index has been changed.")]
		public event EventHandler SelectedIndexChanged
		{
			add { syncList.SelectedIndexChanged += value; }
			remove { syncList.SelectedIndexChanged -= value; }
		}

		/// <summary>
		/// Occurs when the check state of an item changes.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the check state of an item changes.")]
		public event ItemCheckEventHandler ItemCheck
		{
			add { syncList.ItemCheck += value; }
			remove { syncList.ItemCheck -= value; }
		}

		/// <summary>
		/// Occurs when the checked state of an item changes.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the checked state of an item changes.")]
		public event ItemCheckedEventHandler ItemChecked
		{
			add { syncList.ItemChecked += value; }
			remove { syncList.ItemChecked -= value; }
		}

		#endregion

		#region Event Handlers

		private void FTPSynchronizeView_Load(object sender, System.EventArgs e)
		{
			if(DesignMode)
			{
				// In the designer, the first ExFTPConnection found in the container is linked
				// automatically.
				if(Container != null && Connection == null)
				{
					foreach(IComponent c in Container.Components)
					{
						if(c is ExFTPConnection)
						{
							Connection = (ExFTPConnection)c;
							break;
						}
					}
				}
				warningLabel.Visible = (Connection == null);
				warningLabel.BringToFront();
			}
			else
			{
				// At run time, the list starts enabled only if the connection is already open.
				syncList.Enabled = Connection != null && Connection.IsConnected;
			}
		}
		
		private void controlPanel_Resize(object sender, System.EventArgs e)
		{
			// The directory panels share the width left after the buttons. For example, 693 - 22 -
			// 79 = 592, so the local panel gets 296 and the remote panel fills the rest.
			int width = controlPanel.Width - directionButton.Width;
			if(synchronizeButton.Visible)
			{
				width -= synchronizeButton.Width;
			}

			localDirPanel.Width = width / 2;
		}

		private void syncList_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			// Restarting the timer on each check change means the button state is read 200 ms
			// after the last change. ItemCheck is raised before the new state is applied, so
			// reading CheckedItems here would give the old count.
			updateTimer.Stop();
			updateTimer.Start();
		}

		private void syncList_Resize(object sender, System.EventArgs e)
		{
			int width = 0;
			// Column 0 takes whatever width the other columns leave, less 17 pixels. With the
			// default widths the others total 557, so a 697-pixel client area gives 697 - 557 - 17
			// = 123.
			for(int i = 1; i < syncList.Columns.Count; i++)
			{
				width += syncList.Columns[i].Width;
			}
			if(syncList.Columns.Count > 0)
			{
				syncList.Columns[0].Width = syncList.ClientRectangle.Width - width - 17;
			}
		}

		private void updateTimer_Tick(object sender, System.EventArgs e)
		{
			updateTimer.Stop();
			// The button is enabled only while at least one item is checked.
			synchronizeButton.Enabled = syncList.CheckedItems.Count > 0;
		}

		private void synchronizeButton_Click(object sender, System.EventArgs e)
		{
			Synchronize();
		}

		private void directionButton_Click(object sender, System.EventArgs e)
		{
			if(Direction == TransferDirection.DOWNLOAD)
			{
				Direction = TransferDirection.UPLOAD;
			}
			else
			{
				Direction = TransferDirection.DOWNLOAD;
			}
		}

		private void syncList_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			((ColumnSorter)syncList.ListViewItemSorter).SetSortColumn((ColumnSorter.Column)e.Column);
			syncList.Sort();
		}

		private void Connection_Connected(object sender, FTPConnectionEventArgs e)
		{
			syncList.Enabled = e.IsConnected;
		}

		private void Connection_Closed(object sender, FTPConnectionEventArgs e)
		{
			syncList.Enabled = e.IsConnected;
			// Closing the connection empties the list, so no stale pairs remain.
			syncList.Items.Clear();
		}

		private void Connection_LocalDirectoryChanged(object sender, FTPDirectoryEventArgs e)
		{
			if(realTimeUpdate)
			{
				localDir.Text = e.NewDirectory != null ? e.NewDirectory : "";
				UpdateView();
			}
		}

		private void Connection_ServerDirectoryChanged(object sender, FTPDirectoryEventArgs e)
		{
			if(realTimeUpdate)
			{
				remoteDir.Text = e.NewDirectory != null ? e.NewDirectory : "";
			}
		}

		private void Connection_LocalDirectoryChanging(object sender, FTPDirectoryEventArgs e)
		{
			if(realTimeUpdate)
			{
				localDir.Text = e.NewDirectory != null ? e.NewDirectory : "";
				// The items are cleared when the directory starts to change. The rebuild happens
				// later, after the change or a new listing arrives.
				syncList.Items.Clear();
			}
		}

		private void Connection_ServerDirectoryChanging(object sender, FTPDirectoryEventArgs e)
		{
			if(realTimeUpdate)
			{
				remoteDir.Text = e.NewDirectory != null ? e.NewDirectory : "";
				syncList.Items.Clear();
			}
		}

		private void Connection_DirectoryListed(object sender, FTPDirectoryListEventArgs e)
		{
			if(realTimeUpdate)
			{
				remoteFiles = e.FileInfos;
				UpdateView();
			}
		}

		private void Connection_Uploaded(object sender, FTPFileTransferEventArgs e)
		{
			if(realTimeUpdate)
			{
				// Both directories are given a trailing slash before comparing, so "/pub" and
				// "/pub/" are treated as the same directory.
				string sd = Connection.ServerDirectory + (Connection.ServerDirectory.EndsWith("/") ? "" : "/");
				string rd = e.RemoteDirectory + (e.RemoteDirectory.EndsWith("/") ? "" : "/");
				if(sd == rd)
				{
					// Only uploads into the displayed directory fetch the new server time. The
					// callback then updates the matching remote entry.
					Connection.BeginGetLastWriteTime(e.RemotePath, new AsyncCallback(UploadGetFileInfoCallback), e.RemoteFileName);
				}
			}
		}

		private void Connection_Downloaded(object sender, FTPFileTransferEventArgs e)
		{
			if(realTimeUpdate)
			{
				// The local file's write time is set to the listed remote time, but only when a
				// listing exists and a remote entry has the same name.
				if(remoteFiles != null && syncLocalDateAfterDownload)
				{
					foreach(FTPFile f in remoteFiles)
					{
						if(f.Name == e.LocalFile)
						{
							(new FileInfo(e.LocalPath)).LastWriteTime = f.LastModified;
							break;
						}
					}
				}
				UpdateView();
			}
		}

		private void Connection_Deleted(object sender, FTPFileTransferEventArgs e)
		{
			if(realTimeUpdate && remoteFiles != null)
			{
				foreach(FTPFile f in remoteFiles)
				{
					if(f.Name == e.RemoteFile)
					{
						// The array is rebuilt without the deleted entry. The loop returns at
						// once, so the enumeration never continues over the replaced array.
						ArrayList list = new ArrayList(remoteFiles);
						list.Remove(f);
						remoteFiles = (FTPFile[])list.ToArray(typeof(FTPFile));
						UpdateView();
						return;
					}
				}
			}
		}

		private void Connection_RenamedFile(object sender, FTPFileRenameEventArgs e)
		{
			// Cancelled renames leave the listing unchanged. Only the first entry with the old
			// name is renamed.
			if(realTimeUpdate && remoteFiles != null && !e.Cancel)
			{
				foreach(FTPFile f in remoteFiles)
				{
					if(f.Name == e.OldFileName)
					{
						f.Name = e.NewFileName;
						UpdateView();
						return;
					}
				}
			}
		}

		private void fileSystemWatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			// Exceptions are logged instead of thrown, because the watcher calls these handlers
			// through the control's message loop.
			try
			{
				if(realTimeUpdate && remoteFiles != null)
				{
					UpdateView();
				}
			}
			catch(Exception x)
			{
				log.Error(x);
			}
		}

		private void fileSystemWatcher_Created(object sender, System.IO.FileSystemEventArgs e)
		{
			try
			{
				if(realTimeUpdate && remoteFiles != null)
				{
					UpdateView();
				}
			}
			catch(Exception x)
			{
				log.Error(x);
			}
		}

		private void fileSystemWatcher_Deleted(object sender, System.IO.FileSystemEventArgs e)
		{
			try
			{
				if(realTimeUpdate && remoteFiles != null)
				{
					UpdateView();
				}
			}
			catch(Exception x)
			{
				log.Error(x);
			}
			
		}
		private void fileSystemWatcher_Renamed(object sender, System.IO.RenamedEventArgs e)
		{
			try
			{
				if(realTimeUpdate && remoteFiles != null)
				{
					UpdateView();
				}
			}
			catch(Exception x)
			{
				log.Error(x);
			}
		}

		#endregion

		#region Accessors

		/// <summary>
		/// Get the ListView item at the specified point (relative to this control).
		/// </summary>
		/// <param name="x">The x-coordinate.</param>
		/// <param name="y">The y-coordinate.</param>
		/// <returns>An FTPSynchronizeViewItem instance, or null if no item is present at the specified point.</returns>
		public FTPSynchronizeViewItem GetItemAt(int x, int y)
		{
			// The coordinates arrive relative to this control and are converted through screen
			// coordinates into the list's own space.
			Point point = syncList.PointToClient(this.PointToScreen(new Point(x, y)));
			return (FTPSynchronizeViewItem)syncList.GetItemAt(point.X, point.Y);
		}

		/// <summary>
		/// Returns the rectangle which specifies the bounds of a file in the list
		/// specified by it's zero-based index.  
		/// </summary>
		/// <param name="index">Zero-based index of the file.</param>
		/// <returns>A System.Drawing.Rectangle</returns>
		public Rectangle GetItemRect(int index)
		{
			// Indices outside 0 to Count-1 throw, instead of being passed to the ListView.
			if(index < 0 || index >= syncList.Items.Count)
			{
				throw new IndexOutOfRangeException();
			}
			Rectangle rect = syncList.GetItemRect(index);
			Point point = syncList.PointToScreen(rect.Location);
			// The rectangle is returned relative to this control, not to the inner list.
			return new Rectangle(this.PointToClient(point), rect.Size);
		}
		#endregion

		#region Protected Methods

		/// <summary>
		/// Starts a request to refresh the content of the list.  This method returns immediately.
		/// </summary>
		public void RefreshList()
		{
			Connection.BeginGetFileInfos(new AsyncCallback(RefreshCallback), null);
		}

		/// <summary>
		/// Synchronizes files between the local file-system and that of
		/// the connection currently being monitored.
		/// </summary>
		public void Synchronize()
		{
			// allow developers to stop operation.. 
			if(Synchronizing != null)
			{
				CancelEventArgs e = new CancelEventArgs(false);
				Synchronizing(this, e);
				if(e.Cancel)
				{
					return;
				}
			}

			syncList.Enabled = false;
			synchronizeButton.Enabled = false;

			// dirtyPair ends up holding the last pair whose asynchronous operation was started.
			// SyncCallback re-enables the controls only when that pair's callback arrives.
			dirtyPair = null;
			syncFailed = false;

			FTPSyncAction action;
			FTPFile l;
			string n, z;
			// The list and button were disabled above. This stops the loop and UpdateView from
			// rebuilding the items while they are being enumerated.
			foreach(FTPSynchronizeViewItem item in syncList.CheckedItems)
			{
				FTPFileSyncPair p = item.SyncPair;
				l = p.LocalFile;
				n = System.IO.Path.Combine(Connection.LocalDirectory, p.Name);
				z = Connection.ServerDirectory + (Connection.ServerDirectory.EndsWith("/") ? "" : "/") + p.Name;

				// The action comes from syncPairActions, which AddItem fills with the value after
				// any CompareFiles override. The item's displayed text is not used.
				action = (FTPSyncAction)syncPairActions[p];
				switch(action)
				{
					case FTPSyncAction.Delete:
						// A Delete with no local file means the file exists only on the server, so
						// it is removed there asynchronously. Otherwise the local file is deleted
						// synchronously, and dirtyPair is not set for it.
						if(l == null)
						{
							Connection.BeginDeleteFile(z, new AsyncCallback(SyncCallback), p);
							dirtyPair = p;
						}
						else
						{
							System.IO.File.Delete(n);
						}
						break;
					case FTPSyncAction.Download:
						Connection.BeginDownloadFile(n, z, new AsyncCallback(SyncCallback), p);
						dirtyPair = p;
						break;
					case FTPSyncAction.Upload:
						Connection.BeginUploadFile(n, z, new AsyncCallback(SyncCallback), p);
						dirtyPair = p;
						break;
				}
			}

			// With no asynchronous operation started, no callback will re-enable the controls.
			if(dirtyPair == null)
			{
				syncList.Enabled = true;
				synchronizeButton.Enabled = true;
				UpdateView();
			}
		}

		/// <summary>
		/// Populates the list with files that need to be addressed when file
		/// sychronization is performed.
		/// </summary>
		/// <remarks>You may override this method to perform a custom
		/// insertion of file-pairs into the list.</remarks>
		/// <param name="syncPairs">Array of sync-pairs.</param>
		protected virtual void AddItems(FTPFileSyncPair[] syncPairs)
		{
			// Actions are keyed by the pair object. Clearing them here keeps only the pairs of the
			// current rebuild.
			syncPairActions.Clear();
			foreach(FTPFileSyncPair p in syncPairs)
			{
				AddItem(p);
			}
		}

		/// <summary>
		/// Adds a file-pair to the list, performing the necessary comparison and
		/// other steps in order to correctly initialize the list-item.
		/// </summary>
		/// <param name="syncPair">The file-pair to be displayed.</param>
		protected virtual void AddItem(FTPFileSyncPair syncPair)
		{
			string match = GetDefaultMatch(syncPair.LocalFile, syncPair.RemoteFile);
			FTPSyncAction action = GetDefaultAction(syncPair.LocalFile, syncPair.RemoteFile);

			// if we're only displaying items that require syncing, then if this item requires
			// no action, exit now.
			if(ignoreSameDate && action == FTPSyncAction.None)
			{
				return;
			}

			// programmers may override the comparison algorithm.
			FTPCompareEventArgs e;
			if(CompareFiles != null)
			{
				e = new FTPCompareEventArgs(syncPair, action, match);
				CompareFiles(this, e);
				action = e.Action;
				match = e.Match;
			}

			FTPSynchronizeViewItem item = new FTPSynchronizeViewItem();
			item.SetDateFormat(dateFormat);
			item.SetMessages(messages);
			item.SyncPair = syncPair;
			// Items are pre-checked exactly when their final action is something other than None.
			item.Checked = action != FTPSyncAction.None;
			item.Match = match;
			item.Action = action;
			syncList.Items.Add(item);

			syncPairActions[syncPair] = action;
		}

		/// <summary>
		/// Get the default synchronization action for the specified local and
		/// remote file-pair, using the state of the control.  Subclasses may override 
		/// this algorithm to provide  precise comparison.
		/// </summary>
		/// <param name="localFile">The local file-name.</param>
		/// <param name="remoteFile">The remote file-name.</param>
		/// <returns>The FTPSyncAction to perform.</returns>
		protected virtual FTPSyncAction GetDefaultAction(FTPFile localFile, FTPFile remoteFile)
		{
			// The source is the side that is copied from, and the destination is the side copied
			// to. With UPLOAD the source is the local file; with DOWNLOAD it is the remote file.
			// Every check below reads src and dst, so the same rules apply in both directions.
			FTPFile src = (direction == TransferDirection.UPLOAD ? localFile : remoteFile);
			FTPFile dst = (direction == TransferDirection.DOWNLOAD ? localFile : remoteFile);

			bool src_null = (src == null);
			bool dst_null = (dst == null);

			// These three flags can only be true when both files exist. If either side is missing,
			// they all stay false and the earlier null checks decide the result.
			bool src_newer = (!src_null && !dst_null && Compare(src.LastModified, dst.LastModified) > 0);
			bool same_date = (!src_null && !dst_null && Compare(src.LastModified, dst.LastModified) == 0);
			bool diff_size = (!src_null && !dst_null && src.Size != dst.Size);

			// This is the single action used for every "copy needed" case. Its value depends only
			// on direction, not on which file is newer.
			FTPSyncAction syncAction = (direction == TransferDirection.UPLOAD) ? FTPSyncAction.Upload : FTPSyncAction.Download;

			// source file doesn't exist
			if(src_null && !dst_null)
			{
				if(updateFromRemote)
				{
					return FTPSyncAction.Delete;
				}
				return FTPSyncAction.None;
			}
			// target file doesn't exist
			if(!src_null && dst_null)
			{
				if(localAbsent)
				{
					return FTPSyncAction.None;
				}
				return syncAction;
			}

			// both files exist
			if(remoteAbsent)
			{
				return FTPSyncAction.None;
			}

			// With IgnoreDate set, size is the only test. For example, 100 and 120 bytes gives a
			// copy, and 100 and 100 gives none, whatever the dates.
			if(ignoreDate)
			{
				if(diff_size)
				{
					return syncAction;
				}
				return FTPSyncAction.None;
			}
			else if(src_newer)
			{
				return syncAction;
			}
			else if(same_date)
			{
				if(diff_size)
				{
					return syncAction;
				}
				return FTPSyncAction.None;
			}
			return FTPSyncAction.None;
		}

		/// <summary>
		/// Get a string describing the match between the local and remote files.
		/// </summary>
		/// <param name="localFile">The local file in the pair.</param>
		/// <param name="remoteFile">The remote file in the pair.</param>
		/// <returns>The phrase describing the matched, i.e., "remote newer"</returns>
		protected virtual string GetDefaultMatch(FTPFile localFile, FTPFile remoteFile)
		{
			// local file is missing...
			if(localFile == null)
			{
				return messages.TextLocalMissing;
			}
			// remote file is missing...
			if(remoteFile == null)
			{
				return messages.TextRemoteMissing;
			}
			// remote file is newer...
			if(!ignoreDate && Compare(localFile.LastModified, remoteFile.LastModified) < 0)
			{
				return messages.TextRemoteNewer;
			}
			// local file is newer...
			if(!ignoreDate && Compare(localFile.LastModified, remoteFile.LastModified) > 0)
			{
				return messages.TextLocalNewer;
			}
			// local file is bigger...
			if(localFile.Size > remoteFile.Size)
			{
				return messages.TextLocalBigger;
			}
			// remote file is bigger...
			if(localFile.Size < remoteFile.Size)
			{
				return messages.TextRemoteBigger;
			}
			// local and remote file seem indentical...
			return messages.TextSameSizeDate;
		}

		#endregion

		#region Private File System Callbacks

		private void RefreshCallback(IAsyncResult ar)
		{
			try
			{
				remoteFiles = Connection.EndGetFileInfos(ar);
				UpdateView();
			}
			catch(Exception)
			{
				// not much we can do at this point.. just abort the attempt.
			}
		}

		private void UploadGetFileInfoCallback(IAsyncResult ar)
		{
			try
			{
				string name = (string)ar.AsyncState;
				DateTime d = Connection.EndGetLastWriteTime(ar);
				if(remoteFiles != null)
				{
					foreach(FTPFile f in remoteFiles)
					{
						if(f.Name == name)
						{
							// The server time is stored together with the connection's time
							// difference before the view is rebuilt.
							f.SetLastWriteTime(d, Connection.TimeDifference);
							UpdateView();
							break;
						}
					}
				}
			}
			catch(Exception)
			{
				// oh well..
			}
		}

		#endregion

		#region Synchronization Handling

		/// <summary>
		/// Each operation is ended here, and a failure is logged. Only the pair recorded in
		/// dirtyPair re-enables the controls, and raises Synchronized if no operation failed.
		/// </summary>
		private void SyncCallback(IAsyncResult ar)
		{
			try
			{
				// As the End methods do: rethrows the error the task ended with.
				((FTPTask)ar).WaitForCompletion();
			}
			catch(Exception x)
			{
				log.Error(x);
				syncFailed = true;
			}
			if(ar.AsyncState == dirtyPair)
			{
				dirtyPair = null;

				// announce synchronization is complete to developers..
				if(Synchronized != null && !syncFailed)
				{
					Synchronized(this, new EventArgs());
				}
				
				// update status...
				syncList.Enabled = true;
				synchronizeButton.Enabled = true;
			}
		}

		#endregion

		#region Private Methods

		private void AddEventHandlers(ExFTPConnection conn)
		{
			log.Debug("Adding event-handlers to {1}.{2} for connection {0}", conn.SessionID, ParentForm != null ? ParentForm.Name : "?", Name);

			conn.Connected += new FTPConnectionEventHandler(Connection_Connected);
			conn.Closed += new FTPConnectionEventHandler(Connection_Closed);
			conn.LocalDirectoryChanged += new FTPDirectoryEventHandler(Connection_LocalDirectoryChanged);
			conn.ServerDirectoryChanged += new FTPDirectoryEventHandler(Connection_ServerDirectoryChanged);
			conn.LocalDirectoryChanging += new FTPDirectoryEventHandler(Connection_LocalDirectoryChanging);
			conn.ServerDirectoryChanging += new FTPDirectoryEventHandler(Connection_ServerDirectoryChanging);
			conn.DirectoryListed += new FTPDirectoryListEventHandler(Connection_DirectoryListed);

			conn.Uploaded += new FTPFileTransferEventHandler(Connection_Uploaded);
			conn.Downloaded += new FTPFileTransferEventHandler(Connection_Downloaded);
			conn.Deleted += new FTPFileTransferEventHandler(Connection_Deleted);
			conn.RenamedFile += new FTPFileRenameEventHandler(Connection_RenamedFile);
		}

		private void RemoveEventHandlers()
		{
			log.Debug("Removing event-handlers from {1}.{2} for connection {0}", Connection.SessionID, ParentForm != null ? ParentForm.Name : "?", Name);
			Connection.Connected -= new FTPConnectionEventHandler(Connection_Connected);
			Connection.Closed -= new FTPConnectionEventHandler(Connection_Closed);
			Connection.LocalDirectoryChanged -= new FTPDirectoryEventHandler(Connection_LocalDirectoryChanged);
			Connection.ServerDirectoryChanged -= new FTPDirectoryEventHandler(Connection_ServerDirectoryChanged);
			Connection.LocalDirectoryChanging -= new FTPDirectoryEventHandler(Connection_LocalDirectoryChanging);
			Connection.ServerDirectoryChanging -= new FTPDirectoryEventHandler(Connection_ServerDirectoryChanging);
			Connection.DirectoryListed -= new FTPDirectoryListEventHandler(Connection_DirectoryListed);

			Connection.Uploaded -= new FTPFileTransferEventHandler(Connection_Uploaded);
			Connection.Downloaded -= new FTPFileTransferEventHandler(Connection_Downloaded);
			Connection.Deleted -= new FTPFileTransferEventHandler(Connection_Deleted);
			Connection.RenamedFile -= new FTPFileRenameEventHandler(Connection_RenamedFile);
		}

		private void UpdateView()
		{
			// The listing is rebuilt only while the list is enabled and a remote listing exists.
			// Calls made during a synchronization, or before the first listing arrives, do
			// nothing.
			if(!syncList.Enabled || remoteFiles == null)
			{
				return;
			}

			// The watcher is pointed at the current local directory on every rebuild. This lets
			// local changes in a new directory trigger further updates.
			watcher.Path = Connection.LocalDirectory;
			watcher.EnableRaisingEvents = true;

			Hashtable remote = new Hashtable();
			foreach(FTPFile f in remoteFiles)
			{
				// Remote directories are skipped, so only files are paired.
				if(!f.Dir && TestFilter(f.Name))
				{
					// When case is ignored, both tables are keyed by the upper-cased name. This
					// way "A.TXT" and "a.txt" pair up, and the later of two names differing only
					// in case replaces the earlier one.
					remote[ignoreCase ? f.Name.ToUpper() : f.Name] = f;
				}
			}

			Hashtable local = new Hashtable();
			DirectoryInfo di = new DirectoryInfo(Connection.LocalDirectory);
			foreach(FileInfo fi in di.GetFiles())
			{
				if(fi.Exists && TestFilter(fi.Name))
				{
					FTPFile lf = new FTPFile(fi.Name, fi.Length, false, fi.LastWriteTime);
					local[ignoreCase ? fi.Name.ToUpper() : fi.Name] = lf;
				}
			}

			ArrayList files = new ArrayList();
			foreach(string s in local.Keys)
			{
				FTPFile lf = (FTPFile)local[s];
				// Matched entries are removed from the remote table. Whatever is left after this
				// loop exists only on the server.
				if(remote.ContainsKey(s))
				{
					FTPFile rf = (FTPFile)remote[s];
					remote.Remove(s);
					// The pair's name is built from the table key, so it is the upper-cased form
					// when case is ignored.
					files.Add(new FTPFileSyncPair("/" + s, lf, rf));
				}
				else
				{
					files.Add(new FTPFileSyncPair("/" + s, lf, null));
				}
			}

			foreach(FTPFile rf in remote.Values)
			{
				files.Add(new FTPFileSyncPair("/" + rf.Name, null, rf));
			}

			// The old items are cleared before AddItems runs, because AddItems only appends.
			syncList.Items.Clear();

			// update file-view..
			syncPairs = (FTPFileSyncPair[])files.ToArray(typeof(FTPFileSyncPair));
			AddItems(syncPairs);

			syncList.Sort();

			// wait for a while until we allow user to perform synchronization..
			updateTimer.Start();
		}

		private Regex[] GetPatterns(string filter, FTPFilterType type, bool ignoreCase)
		{
			// Both ';' and ',' separate patterns. Empty pieces, such as the one after a trailing
			// comma, still become patterns.
			string[] f = filter.Split(new char[] { ';', ',' });
			Regex[] pats = new Regex[f.Length];
			for(int i=0; i < f.Length; i++)
			{
				string pat = f[i];
				if(type == FTPFilterType.Wildcard)
				{
					// Regex metacharacters are escaped before '*' and '?' are translated. Doing it
					// the other way would escape the ".*" just produced. The backslash comes first
					// in this list so the backslashes added for the later characters are not
					// doubled. The result is anchored to the whole name, so "*.txt" becomes "^.*\.txt$".
					foreach(char ch in "\\+.{}[]^$()")
					{
						pat = pat.Replace(ch.ToString(), "\\" + ch);
					}
					pat = "^" + pat.Replace("*", ".*").Replace("?", ".") + "$";
				}
				// The case option is fixed when the Regex is built. This is why the IgnoreCase and
				// FilterType setters rebuild the patterns instead of only storing the flag.
				pats[i] = new Regex(pat, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None );
			}
			return pats;
		}

		/// <summary>
		/// In inclusion mode, one matching pattern keeps the name. In exclusion mode, one matching
		/// pattern drops it.
		/// </summary>
		private bool TestFilter(string name)
		{
			// With no filter set, every file is kept.
			if(filterPatterns == null)
			{
				return true;
			}

			foreach(Regex p in filterPatterns)
			{
				if(p.IsMatch(name))
				{
					return !excludeFilesInFilter;
				}
			}
			return excludeFilesInFilter;
		}

		private int Compare(System.DateTime d1, System.DateTime d2)
		{
			// Some servers list times only to the minute. In that case both values are cut to
			// whole minutes before comparing. For example, 10:15:42 and 10:15:05 compare as equal,
			// but 10:15:59 and 10:16:00 do not.
			if(!Connection.TimeIncludesSeconds)
			{
				// adjust seconds off..
				System.DateTime date1 = new System.DateTime(d1.Year, d1.Month, d1.Day, d1.Hour, d1.Minute, 0);
				System.DateTime date2 = new System.DateTime(d2.Year, d2.Month, d2.Day, d2.Hour, d2.Minute, 0);
				return date1 < date2 ? -1 : (date1 > date2 ? 1 : 0);
			}
			// When the server gives seconds, the full DateTime comparison is used, including
			// fractions of a second.
			return System.DateTime.Compare(d1, d2);
		}

		#endregion

		#region ColumnSorter

		private class ColumnSorter : IComparer
		{
			internal enum Column
			{
				FileName = 0,
				Match = 1,
				Action = 2,
				LocalDate = 3,
				RemoteDate = 4,
				LocalSize = 5,
				RemoteSize = 6
			}
			/// <summary>
			/// Sorting starts on the Action column, ascending.
			/// </summary>
			private Column column = Column.Action;
			private bool asc = true;

			public Column GetSortColumn()
			{
				return column;
			}

			public void SetSortColumn(Column col)
			{
				if(column != col)
				{
					column = col;
					asc = true;
				}
				else
				{
					asc = !asc;
				}
			}

			public int Compare(object x, object y)
			{
				FTPSynchronizeViewItem lhs = (FTPSynchronizeViewItem)x;
				FTPSynchronizeViewItem rhs = (FTPSynchronizeViewItem)y;

				object l = Attribute(lhs, column);
				object r = Attribute(rhs, column);
				Type t = l.GetType();

				// The name comparison (c) and the match comparison (m) ignore case. e uses the
				// match first and the name to break ties, and it settles equal values in most
				// columns.
				int c = String.Compare(lhs.Text, rhs.Text, true);
				int m = String.Compare(lhs.Match, rhs.Match, true);
				int e = (m != 0 ? m : c);

				int result;
				if(column == Column.FileName)
				{
					result = c;
				}
				else if(column == Column.Match)
				{
					result = m;
				}
				else if(t == typeof(DateTime))
				{
					result = (l != r)
						? System.DateTime.Compare((DateTime)l, (DateTime)r)
						: e;
				}
				else if(t == typeof(FTPSyncAction))
				{
					// In ascending order, Delete sorts first and None sorts last. Upload and
					// Download are ordered among themselves by e.
					if(lhs.Action == rhs.Action)
					{
						result = e;
					}
					else if(lhs.Action == FTPSyncAction.None)
					{
						result = 1;
					}
					else if(lhs.Action == FTPSyncAction.Delete)
					{
						result = -1;
					}
					else if(rhs.Action == FTPSyncAction.None)
					{
						result = -1;
					}
					else if(rhs.Action == FTPSyncAction.Delete)
					{
						result = 1;
					}
					else
					{
						result = e;
					}
				}
				else if(t == typeof(long))
				{
					long ll = (long)l;
					long rr = (long)r;
					// A missing file has size -1, so it sorts before every existing file in
					// ascending order. Equal sizes fall back to the name.
					result = (ll < rr ? -1 : (ll > rr ? 1 : c));
				}
				else
				{
					result = e;
				}
				// Descending order simply negates every result, including the tie-breaks.
				return result * (asc ? 1 : -1);
			}

			private object Attribute(FTPSynchronizeViewItem item, Column column)
			{
				FTPFileSyncPair sp = item.SyncPair;
				switch(column)
				{
					case Column.FileName:
						return sp.Name;
					case Column.Match:
						return item.Match;
					case Column.Action:
						return item.Action;
					case Column.LocalDate:
						// A missing file's date is DateTime.MinValue, so it sorts earliest in
						// ascending order.
						return (sp.LocalFile != null ? sp.LocalFile.LastModified : System.DateTime.MinValue);
					case Column.RemoteDate:
						return (sp.RemoteFile != null ? sp.RemoteFile.LastModified : System.DateTime.MinValue);
					case Column.LocalSize:
						return (sp.LocalFile != null ? sp.LocalFile.Size : (long)-1);
					case Column.RemoteSize:
						return (sp.RemoteFile != null ? sp.RemoteFile.Size : (long)-1);
				}
				return null;
			}
		}

		#endregion

		/// <summary>
		/// Links this component to another.
		/// </summary>
		public override void LinkComponent(IFTPComponent component)
		{
			if(component is ExFTPConnection)
			{
				Connection = (ExFTPConnection)component;
			}
		}

		#region Messages

		/// <summary>
		/// User messages used to represent various synchronizable-pairs and actions.
		/// </summary>
		public class Messages
		{
			private string textLocalMissing;
			private string textRemoteMissing;
			private string textRemoteNewer;
			private string textLocalNewer;
			private string textLocalBigger;
			private string textRemoteBigger;
			private string textSameSizeDate;
			private string textActionNone;
			private string textActionDownload;
			private string textActionUpload;
			private string textActionDelete;

			/// <summary>
			/// Creates the messages with their default texts.
			/// </summary>
			public Messages()
			{
				textLocalMissing = "Local missing";
				textRemoteMissing = "Remote missing";
				textRemoteNewer = "Remote newer";
				textLocalNewer = "Local newer";
				textLocalBigger = "Local bigger";
				textRemoteBigger = "Remote bigger";
				textSameSizeDate = "Same date/size";
				textActionNone = "None";
				textActionDownload = "Download";
				textActionUpload = "Upload";
				textActionDelete = "Delete";
			}

			/// <summary>
			/// Text to show when there is no local file for the specified filename.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that there is no local file with the same name as the remote file.")]
			[DefaultValue("Local missing")]
			[Localizable(true)]
			public string TextLocalMissing	
			{
				get { return textLocalMissing; }
				set { textLocalMissing = value; }
			}

			/// <summary>
			/// Text to show when there is no remote file for the specified filename.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that there is no remote file with the same name as the local file.")]
			[DefaultValue("Remote missing")]
			[Localizable(true)]
			public string TextRemoteMissing	
			{
				get { return textRemoteMissing; }
				set { textRemoteMissing = value; }
			}

			/// <summary>
			/// Text to show indicating that the remote file is newer than the local
			/// file, though both files exist remotely and locally.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the remote file with the same name is was modified more recently than the local file.")]
			[DefaultValue("Remote newer")]
			[Localizable(true)]
			public string TextRemoteNewer	
			{
				get { return textRemoteNewer; }
				set { textRemoteNewer = value; }
			}

			/// <summary>
			/// Text to show indicating that the local file is newer than the remote
			/// file, though both files exist remotely and locally.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the local file with the same name is was modified more recently than the remote file.")]
			[DefaultValue("Local newer")]
			[Localizable(true)]
			public string TextLocalNewer		
			{
				get { return textLocalNewer; }
				set { textLocalNewer = value; }
			}

			/// <summary>
			/// Text to show indicating the local file is bigger than the remote file.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the local file with the same name is bigger than the remote file.")]
			[DefaultValue("Local bigger")]
			[Localizable(true)]
			public string TextLocalBigger	
			{
				get { return textLocalBigger; }
				set { textLocalBigger = value; }
			}

			/// <summary>
			/// Text to show indicating the remote file is bigger than the local file.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the remote file with the same name is bigger than the local file.")]
			[DefaultValue("Remote bigger")]
			[Localizable(true)]
			public string TextRemoteBigger	
			{
				get { return textRemoteBigger; }
				set { textRemoteBigger = value; }
			}

			/// <summary>
			/// Text to show indicating the local file has the same size and date as
			/// the remote file.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the remote file with the same name has the same size and date as the local file.")]
			[DefaultValue("Same date/size")]
			[Localizable(true)]
			public string TextSameSizeDate	
			{
				get { return textSameSizeDate; }
				set { textSameSizeDate = value; }
			}

			/// <summary>
			/// Action to show indicating nothing should be done to synchronize the given file-pair.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that no action is required to synchronize a given file-pair.")]
			[DefaultValue("None")]
			[Localizable(true)]
			public string TextActionNone		
			{
				get { return textActionNone; }
				set { textActionNone = value; }
			}

			/// <summary>
			/// Action to show indicating the remote file should be downloaded to synchronize the given file-pair.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the remote file should be download in order for a file-pair to be synchronized.")]
			[DefaultValue("Download")]
			[Localizable(true)]
			public string TextActionDownload	
			{
				get { return textActionDownload; }
				set { textActionDownload = value; }
			}

			/// <summary>
			/// Action to show indicating the local file should be uploaded to synchronize the given file-pair.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the local file should be uploaded in order for a file-pair to be synchronized.")]
			[DefaultValue("Upload")]
			[Localizable(true)]
			public string TextActionUpload	
			{
				get { return textActionUpload; }
				set { textActionUpload = value; }
			}

			/// <summary>
			/// Action to show indicating the target file (both local and remote possible)
			/// should be deleted, to synchronize the given file-pair.
			/// </summary>
			[Category("Text")]
			[Description("Text indicating that the target file should be deleted in order for a file-pair to be synchronized.")]
			[DefaultValue("Delete")]
			[Localizable(true)]
			public string TextActionDelete	
			{
				get { return textActionDelete; }
				set { textActionDelete = value; }
			}

			internal string GetActionText(FTPSyncAction action)
			{
				switch(action)
				{
					case FTPSyncAction.Delete:
						return textActionDelete;
					case FTPSyncAction.Download:
						return textActionDownload;
					case FTPSyncAction.Upload:
						return textActionUpload;
					// Any action other than Delete, Download or Upload is shown with the None
					// text.
					default:
						return textActionNone;
				}
			}
		}
		#endregion
	}
}
