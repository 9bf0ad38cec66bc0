using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Forms 
{
	/// <summary>
	/// Base for components that the user interacts with to copy files between his local
	/// and remote file-systems via FTP.
	/// 
	/// <para>This class uses the <see cref="EnterpriseDT.Net.Ftp.ExFTPConnection"/> object to interact 
	/// with a remote server and implements the basic user interface that would 
	/// be expected of such a component.  Features such as the ability to sort a list
	/// of files and to queue multiple selected files and transfer them all at once 
	/// are provided for. Derived classes provide FTP specific functions for listing and 
	/// changing directories and transferring individual files in both directions.</para>
	/// 
	/// <para>Files may be filtered either by a wildcard or by setting a custom
	/// <see cref="FileFilter"/>.</para>
	/// 
	/// <para>Note this class is abstract - derived classes provide listing and directory 
	/// changing facilities.</para>
	/// </summary>
	[Obsolete("This component is no longer supported.")]
	public abstract class FTPFileList : FTPControl
	{
		private static Logger logger                       = Logger.GetLogger("FTPFileList");

		private System.ComponentModel.IContainer components = null;

		///<summary>Should the '..' directory be shown at the top of the list?</summary>
		protected internal bool showParentDir            = true;

		///<summary>Should icons be shown?</summary>
		protected internal bool showItemIcons            = true;

		///<summary>List of icons</summary>
		protected internal System.Windows.Forms.ImageList fileIconList;
        
		///<summary>Details="list" view of files</summary>
		protected internal System.Windows.Forms.ListView fileListView;

		///<summary>File name column</summary>
		protected internal FTPColumnHeader nameColumn;
        
		///<summary>File size column</summary>
		protected internal FTPColumnHeader sizeColumn;

		///<summary>Label shown at design-time when no connection is set</summary>
		private System.Windows.Forms.Label warningLabel;

		///<summary>File date column</summary>
		protected internal FTPDateColumnHeader dateColumn;


		///<summary>File menu, shown when user right-clicks in list.</summary>
		protected internal System.Windows.Forms.ContextMenu itemMenu;

		///<summary>Menu-item that represents upload.</summary>
		protected internal System.Windows.Forms.MenuItem uploadMenuItem;
        
		///<summary>Menu-item that represents download</summary>
		protected internal System.Windows.Forms.MenuItem downloadMenuItem;
        
		///<summary>Menu-item that represents delete.</summary>
		protected internal System.Windows.Forms.MenuItem deleteMenuItem;
        
		///<summary>Menu-item that represents rename.</summary>
		protected internal System.Windows.Forms.MenuItem renameMenuItem;
        
		///<summary>Menu-item that represents create directory.</summary>
		protected internal System.Windows.Forms.MenuItem createDirMenuItem;

		///<summary>Panel that contains the current directory</summary>
		protected internal System.Windows.Forms.Panel dirPanel;

		private bool allowContextMenu  = true;
		private bool allowDelete       = true;
		private bool allowCreateDir    = true;
		private bool promptOnDelete    = true;
		private bool allowDownload     = true;
		private bool allowUpload       = true;
		
		/// <summary>
		/// Should directories be shown?
		/// </summary>
		private bool showDirs          = true;

		/// <summary>
		/// The wildcard filter
		/// </summary>
		private WildcardFilter filter  = new WildcardFilter("*");

		/// <summary>
		/// Custom file filter
		/// </summary>
		private FileFilter  customFilter   = null;

		/// <summary>
		/// Messages to display to user
		/// </summary>
		private Messages messages          = new Messages();

		/// <summary>
		/// Holds mapping of extension to icon index.
		/// </summary>
		private Hashtable extensionIconMap = new Hashtable();

		/// <summary>
		/// Occurs before file(s) are deleted.  The user can cancel the deletion by setting 
		/// the Cancel property of the passed event to true.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs before a file is deleted.  Use SelectedFiles to see which files will be deleted.")]
		public event CancelEventHandler DeletingFile;
        
		/// <summary>
		/// Occurs after the user has indicated that they wish to rename a file but
		/// before the file is actually renamed. Set CancelEdit to <code>true</code> to 
		/// prevent the file from being renamed.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs after a label has been edited but before the corresponding file is renamed.")]
		public event LabelEditEventHandler AfterLabelEdit;

		/// <summary>
		/// Occurs when the selected index changes.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the selected index has been changed.")]
		public event EventHandler SelectedIndexChanged
		{
			// Handlers are attached to the inner list view, so the sender they receive is that
			// list view and not this control.
			add { fileListView.SelectedIndexChanged += value; }
			remove { fileListView.SelectedIndexChanged -= value; }
		}

		/// <summary>
		/// Occurs when the check-state of an item changes.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the check state of an item changes.")]
		public event ItemCheckEventHandler ItemCheck
		{
			add { fileListView.ItemCheck += value; }
			remove { fileListView.ItemCheck -= value; }
		}

		/// <summary>
		/// Occurs when an item is checked or unchecked.
		/// </summary>
		[Category("Behavior")]
		[Description("Occurs when the checked state of an item changes.")]
		public event ItemCheckedEventHandler ItemChecked
		{
			add { fileListView.ItemChecked += value; }
			remove { fileListView.ItemChecked -= value; }
		}

		/// <summary>
		/// Constructs a new <code>FTPFileList</code>.
		/// </summary>
		public FTPFileList()
		{
			InitializeComponent();

			nameColumn = new FTPColumnHeader(fileListView, FTPColumnHeader.ColumnType.Name);
			nameColumn.Text  = "Name";
			nameColumn.Width = 120;
			fileListView.Columns.Add(nameColumn);

			sizeColumn = new FTPColumnHeader(fileListView, FTPColumnHeader.ColumnType.Size);
			sizeColumn.Text  = "Size";
			sizeColumn.TextAlign = HorizontalAlignment.Right;
			sizeColumn.Width = 60;
			fileListView.Columns.Add(sizeColumn);

			dateColumn = new FTPDateColumnHeader(fileListView, FTPColumnHeader.ColumnType.Date);
			dateColumn.Text  = "Date";
			dateColumn.Width = 120;
			fileListView.Columns.Add(dateColumn);

			fileListView.ListViewItemSorter = new FTPFileListSorter(nameColumn);
		}

		/// <summary>
		/// Disposes of any resources being used by the file-list.
		/// </summary> 
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FTPFileList));
			this.dirPanel = new System.Windows.Forms.Panel();
			this.fileIconList = new System.Windows.Forms.ImageList(this.components);
			this.fileListView = new System.Windows.Forms.ListView();
			this.warningLabel = new System.Windows.Forms.Label();
			this.itemMenu = new System.Windows.Forms.ContextMenu();
			this.uploadMenuItem = new System.Windows.Forms.MenuItem();
			this.downloadMenuItem = new System.Windows.Forms.MenuItem();
			this.renameMenuItem = new System.Windows.Forms.MenuItem();
			this.deleteMenuItem = new System.Windows.Forms.MenuItem();
			this.createDirMenuItem = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// dirPanel
			// 
			this.dirPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.dirPanel.Location = new System.Drawing.Point(0, 16);
			this.dirPanel.Name = "dirPanel";
			this.dirPanel.Size = new System.Drawing.Size(321, 20);
			this.dirPanel.TabIndex = 7;
			// 
			// fileListView
			// 
			this.fileListView.AllowDrop = true;
			this.fileListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.fileListView.LabelEdit = true;
			this.fileListView.Location = new System.Drawing.Point(0, 41);
			this.fileListView.Name = "fileListView";
			this.fileListView.OwnerDraw = true;
			this.fileListView.Size = new System.Drawing.Size(321, 59);
			this.fileListView.SmallImageList = this.fileIconList;
			this.fileListView.TabIndex = 6;
			this.fileListView.View = System.Windows.Forms.View.Details;
			this.fileListView.DoubleClick += new System.EventHandler(this.fileListView_DoubleClick);
			this.fileListView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fileListView_MouseUp);
			this.fileListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.fileListView_KeyUp);
			this.fileListView.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.fileListView_AfterLabelEdit);
			this.fileListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.fileListView_ColumnClick);
			this.fileListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.fileListView_DrawColumnHeader);
			this.fileListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.fileListView_DrawItem);
			this.fileListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.fileListView_DrawSubItem);
			this.fileListView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.fileListView_ItemDrag);
			// 
			// warningLabel
			// 
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.Dock = System.Windows.Forms.DockStyle.Top;
			this.warningLabel.ForeColor = System.Drawing.Color.Red;
			this.warningLabel.Location = new System.Drawing.Point(0, 0);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(321, 16);
			this.warningLabel.TabIndex = 7;
			this.warningLabel.Text = "FTP Connection property not set";
			this.warningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.warningLabel.Visible = false;
			// 
			// itemMenu
			// 
			this.itemMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.uploadMenuItem,
																					 this.downloadMenuItem,
																					 this.renameMenuItem,
																					 this.deleteMenuItem,
																					 this.createDirMenuItem});
			// 
			// uploadMenuItem
			// 
			this.uploadMenuItem.Index = 0;
			this.uploadMenuItem.Text = "Upload";
			this.uploadMenuItem.Click += new System.EventHandler(this.OnUploadClick);
			// 
			// downloadMenuItem
			// 
			this.downloadMenuItem.Index = 1;
			this.downloadMenuItem.Text = "Download";
			this.downloadMenuItem.Click += new System.EventHandler(this.OnDownloadClick);
			// 
			// renameMenuItem
			// 
			this.renameMenuItem.Index = 2;
			this.renameMenuItem.Text = "Rename";
			this.renameMenuItem.Click += new System.EventHandler(this.OnRenameClick);
			// 
			// deleteMenuItem
			// 
			this.deleteMenuItem.Index = 3;
			this.deleteMenuItem.Text = "Delete";
			this.deleteMenuItem.Click += new System.EventHandler(this.OnDeleteClick);
			// 
			// createDirMenuItem
			// 
			this.createDirMenuItem.Index = 4;
			this.createDirMenuItem.Text = "New Folder";
			this.createDirMenuItem.Click += new System.EventHandler(this.OnNewDirClick);
			// 
			// fileIconList
			// 
			this.fileIconList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.fileIconList.ImageSize = new System.Drawing.Size(16, 16);
			this.fileIconList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("fileIconList.ImageStream")));
			this.fileIconList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// FTPFileList
			// 
			this.AllowDrop = true;
			this.Controls.Add(this.fileListView);
			this.Controls.Add(this.dirPanel);
			this.Controls.Add(this.warningLabel);
			this.Name = "FTPFileList";
			this.Size = new System.Drawing.Size(321, 100);
			this.Resize += new System.EventHandler(this.FTPFileList_Resize);
			this.Load += new System.EventHandler(this.FTPFileList_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Gets or sets the background image displayed in the control.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override Image BackgroundImage
		{
			set
			{
				base.BackgroundImage = value;
			}
			get
			{
				return base.BackgroundImage;
			}
		}

		/// <summary>
		/// Gets or sets whether check-boxes are displayed next to each file.
		/// {{input Image="Images/boundfield1.gif"}}
		/// </summary>
		[Category("Appearance")]
		[Description("Determines whether or not check-boxes are displayed.")]
		[DefaultValue(false)]
		public bool CheckBoxes
		{
			set
			{
				fileListView.CheckBoxes = value;
			}
			get
			{
				return fileListView.CheckBoxes;
			}
		}	
		
		/// <summary>
		/// Gets the file-name column object.
		/// </summary>
		[Category("Appearance")]
		[Description("Controls appearance of name-column.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FTPColumnHeader ColumnName
		{
			get { return nameColumn; }
		}

		/// <summary>
		/// Gets the file-size column object.
		/// </summary>
		[Category("Appearance")]
		[Description("Controls appearance of size-column.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FTPColumnHeader ColumnSize
		{
			get { return sizeColumn; }	
		}

		/// <summary>
		/// Gets the modified-date column object.
		/// </summary>
		[Category("Appearance")]
		[Description("Controls appearance of date-column.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FTPDateColumnHeader ColumnDate
		{
			get { return dateColumn; }	
		}

		
		/// <summary>
		/// Gets or sets whether the directory panel is visible - this panel displays
		/// the current directory on the remote server.
		/// {{input Image="Images/comboboxfield1.gif"}}
		/// </summary>
		[Category("Appearance")]
		[Description("Determines whether or not the directory panel is visible.")]
		public bool DirectoryPanelVisible
		{
			set
			{
				dirPanel.Visible = value;
			}
			get
			{
				return dirPanel.Visible;
			}
		}

		/// <summary>
		/// Gets or sets if the full column length of an item is selectable rather than only the
		/// first column.
		/// {{input Image="Images/boundfield1.gif"}}
		/// </summary>
		[Category("Appearance")]
		[Description("Determines whether full rows are selectable (true) or just the file-name (false).")]
		[DefaultValue(false)]
		public bool FullRowSelect
		{
			set
			{
				fileListView.FullRowSelect = value;
			}
			get
			{
				return fileListView.FullRowSelect;
			}
		}

		/// <summary>
		/// Gets or sets whether lines are drawn around each item in the list.
		/// {{input Image="Images/boundfield1.gif"}}
		/// </summary>
		[Category("Appearance")]
		[Description("Displays lines around items when View=Details.")]
		[DefaultValue(false)]
		public bool GridLines
		{
			set
			{
				fileListView.GridLines = value;
			}
			get
			{
				return fileListView.GridLines;
			}
		}

		/// <summary>
		/// Gets or sets the background color for the list.
		/// </summary>
		[Category("Appearance")]
		[Description("Background color of the file-list.")]
		public System.Drawing.Color ListBackColor
		{
			set
			{
				fileListView.BackColor = value;
			}
			get
			{
				return fileListView.BackColor;
			}
		}
		
		/// <summary>
		/// Gets or sets whether icons are displayed against files and directories.
		/// </summary>
		[Category("Appearance")]
		[Description("Determines whether or not icons are displayed.")]
		[DefaultValue(true)]
		public bool ShowIcons
		{
			set
			{
				this.showItemIcons = value;
			}
			get
			{
				return this.showItemIcons;
			}
		}

		/// <summary>
		/// Gets or sets the text displayed in the control.
		/// </summary>
		[Browsable(false)]
		[Bindable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override string Text
		{
			set
			{
				// The text is copied to the inner list view as well, but the getter returns only
				// this control's own value.
				base.Text = value;
				this.fileListView.Text = value;
			}
			get
			{
				return base.Text;
			}
		}
		
		/// <summary>
		/// Gets or sets the type of view the file-list is in.
		/// </summary>
		[Category("Appearance")]
		[Description("Selects the style in which the file-list is displayed.")]
		[DefaultValue(View.Details)] 
		public View View
		{
			set
			{
				fileListView.View = value;
			}
			get
			{
				return fileListView.View;
			}
		}

		/// <summary>
		/// Gets or sets the type of user-action required to select an item.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines the user-action required to select a file.")]
		[DefaultValue(ItemActivation.Standard)]
		public ItemActivation Activation
		{
			set
			{
				fileListView.Activation = value;
			}
			get
			{
				return fileListView.Activation;
			}
		}

		/// <summary>
		/// Gets or sets if the user can change the display order of the columns
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not the user is allowed to reorder columns.")]
		[DefaultValue(false)]
		public bool AllowColumnReorder
		{
			set
			{
				fileListView.AllowColumnReorder = value;
			}
			get
			{
				return fileListView.AllowColumnReorder;
			}
		}

		/// <summary>
		/// Gets or sets if the allow context menu is available
		/// </summary>
		[Category("Behavior")]
		[Description("Allow context menu on right-click.")]
		[DefaultValue(true)]
		public bool AllowContextMenu
		{
			set
			{
				allowContextMenu = value;
			}
			get
			{
				return allowContextMenu;
			}
		}

		/// <summary>
		/// Gets or sets if the allow delete function is available on files and folders.
		/// </summary>
		[Category("Behavior")]
		[Description("Allow deletion of files via the delete key.")]
		[DefaultValue(true)]
		[RefreshProperties(RefreshProperties.All)]
		public virtual bool AllowDelete
		{
			set
			{
				allowDelete = value;
			}
			get
			{
				return allowDelete;
			}
		}

		/// <summary>
		/// Gets or sets if the allow download function is available on files and folders.
		/// </summary>
		[Category("Behavior")]
		[Description("Indicates whether or not downloading of files is permitted.")]
		[DefaultValue(true)]
		[RefreshProperties(RefreshProperties.All)]
		public virtual bool AllowDownload
		{
			set
			{
				allowDownload = value;
			}
			get
			{
				return allowDownload;
			}
		}

		/// <summary>
		/// Gets or sets if the upload function is available on files and folders.
		/// </summary>
		[Category("Behavior")]
		[Description("Indicates whether or not uploading of files is permitted.")]
		[DefaultValue(true)]
		[RefreshProperties(RefreshProperties.All)]
		public virtual bool AllowUpload
		{
			set
			{
				allowUpload = value;
			}
			get
			{
				return allowUpload;
			}
		}

		/// <summary>
		/// Gets or sets if the create directory function is available.
		/// </summary>
		[Category("Behavior")]
		[Description("Allow creation of directories.")]
		[DefaultValue(true)]
		[RefreshProperties(RefreshProperties.All)]
		public virtual bool AllowCreateDirectory
		{
			set
			{
				allowCreateDir = value;
			}
			get
			{
				return allowCreateDir;
			}
		}

		/// <summary>
		/// Gets or sets if users can drag items to and from this control.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool AllowDrop
		{
			set
			{
				// Drag and drop is enabled on the inner list view; this control's own AllowDrop is
				// set only in InitializeComponent.
				fileListView.AllowDrop = value;
			}
			get
			{
				return fileListView.AllowDrop;
			}
		}

		/// <summary>
		/// Gets or sets if the rename function is available on files and folders.
		/// </summary>
		[Category("Behavior")]
		[Description("Allow renaming of files via label editing.")]
		[DefaultValue(true)]
		[RefreshProperties(RefreshProperties.All)]
		public virtual bool AllowRename
		{
			set
			{
				// Renaming is governed by LabelEdit itself, so it has no backing field like the
				// other Allow* flags.
				fileListView.LabelEdit = value;
			}
			get
			{
				return fileListView.LabelEdit;
			}
		}

		/// <summary>
		/// Gets or sets the FTP connection that the file-list uses to retrieve directory listings and transfer
		/// files.
		/// </summary>
		[Category("Behavior")]
		[Description("FTP connection to use for FTP operations.")]
		[DefaultValue(null)]
		public override ExFTPConnection Connection
		{
			set
			{
				base.Connection = value;

				// The warning label is only shown in the designer; at run time it stays hidden
				// whatever the connection.
				if (this.DesignMode)
				{	
					warningLabel.Visible = (Connection == null);
					warningLabel.BringToFront();
				}
				if (Connection != null)
				{
					// The connection is pointed back at this control whenever one is set; setting
					// null leaves the previous connection's ParentControl as it was.
					Connection.ParentControl = this;
				}
			}	
			get
			{
				return base.Connection;
			}   
		}

		/// <summary>
		/// Gets or sets the appearance of the headers when the list is in Details view.
		/// </summary>
		[Category("Behavior")]
		[Description("Style of headers used when View=Details.")]
		[DefaultValue(ColumnHeaderStyle.Clickable)]
		public ColumnHeaderStyle HeaderStyle
		{
			set
			{
				fileListView.HeaderStyle = value;
			}
			get
			{
				return fileListView.HeaderStyle;
			}
		}
        
		/// <summary>
		/// Gets or sets whether the selection is hidden when the control loses focus.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether highlighting is removed when the control loses focus.")]
		[DefaultValue(true)]
		public bool HideSelection
		{
			set
			{
				fileListView.HideSelection = value;
			}
			get
			{
				return fileListView.HideSelection;
			}
		}
        
		/// <summary>
		/// Gets or sets whether items are selectable by hovering over them with the mouse.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not files may be selected by hovering over them with the mouse.")]
		[DefaultValue(false)]
		public bool HoverSelection
		{
			set
			{
				fileListView.HoverSelection = value;
			}
			get
			{
				return fileListView.HoverSelection;
			}
		}

		/// <summary>
		/// Gets or sets whether item labels (text) can wrap to a new line.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not text can wrap to a new line.")]
		[DefaultValue(true)]
		[Localizable(true)]
		public bool LabelWrap
		{
			set
			{
				fileListView.LabelWrap = value;
			}
			get
			{
				return fileListView.LabelWrap;
			}
		}

		/// <summary>
		/// Gets or sets the image used when View=LargeIcon
		/// </summary>
		[Category("Behavior")]
		[Description("Images used when View=Icon")]
		[DefaultValue(null)]
		public ImageList LargeImageList
		{
			set
			{
				fileListView.LargeImageList = value;
			}
			get
			{
				return fileListView.LargeImageList;
			}
		}
		
		/// <summary>
		/// Gets or sets whether more than one file can be selected at a time.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not multiple files may be selected.")]
		[DefaultValue(true)]
		public bool MultiSelect
		{
			set
			{
				fileListView.MultiSelect = value;
			}
			get
			{
				return fileListView.MultiSelect;
			}
		}
		
		/// <summary>
		/// Gets or sets if the user is prompted for deletion of files.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not the user is prompted before a file is deleted.")]
		public bool PromptOnDelete
		{
			set
			{
				promptOnDelete = value;
			}
			get
			{
				return promptOnDelete;
			}
		}

		/// <summary>
		/// Gets or sets whether scroll-bars are displayed or not.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not scroll-bars will be displayed.")]
		[DefaultValue(true)]
		public bool Scrollable
		{
			set
			{
				fileListView.Scrollable = value;
			}
			get
			{
				return fileListView.Scrollable;
			}
		}

		/// <summary>
		/// Gets the indexes of currently selected items.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public System.Windows.Forms.ListView.SelectedIndexCollection SelectedIndices 
		{
			get
			{
				return fileListView.SelectedIndices;
			}
		}

		/// <summary>
		/// Determines whether or not directories are displayed.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not directories are displayed.")]
		[DefaultValue(true)]
		public bool ShowDirectories
		{
			set
			{
				showDirs = value;
			}
			get
			{
				return showDirs;
			}
		}

		/// <summary>
		/// Gets or sets whether the '..' directory is shown at the top of the list.
		/// </summary>
		[Category("Behavior")]
		[Description("Determines whether or not an entry for the parent directory ('..') is displayed.")]
		[DefaultValue(true)]
		public bool ShowParentDirEllipsis
		{
			get { return this.showParentDir; }
			set { this.showParentDir = value; }
		}
		
		/// <summary>
		/// Gets or sets the image used when View=Details, List or SmallIcon
		/// </summary>
		[Category("Behavior")]
		[Description("Images used when View is Details, List or SmallIcon.")]
		[DefaultValue(null)]
		public ImageList SmallImageList
		{
			get { return fileListView.SmallImageList; }
			set { fileListView.SmallImageList = value; }
		}

		/// <summary>
		/// Gets or sets the direction items are arranged in.
		/// </summary>
		[Category("Behavior")]
		[Description("Order in which files should be sorted.")]
		[DefaultValue(SortOrder.Ascending)]
		public SortOrder Sorting 
		{
			get
			{
				// Unlike SortColumn and SortAscending, this getter and the setter below cast
				// without a type check, so a replaced sorter makes them throw
				// InvalidCastException.
				if (((FTPFileListSorter)fileListView.ListViewItemSorter).Ascending)
					return SortOrder.Ascending;
				else
					return SortOrder.Descending;
			}
			set
			{
				((FTPFileListSorter)fileListView.ListViewItemSorter).Ascending = 
					!(value == SortOrder.Descending);
			}
		}

		/// <summary>
		/// Gets or sets the messages to display to the user.
		/// </summary>
		[Category("Behavior")]
		[Description("Text messages displayed to user.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public Messages UserMessages
		{
			get { return messages; }
		}
		
		/// <summary>
		/// Sets the wildcard to use to filter the selection of files on the remote file-system.
		/// '?' matches any single character, '*' represents zero or more characters of any kind.
		/// </summary>
		[Category("Behavior")]
		[Description("Used to filter the files being displayed. '?' matches any single character and '*' matches zero or more characters.")]
		[DefaultValue("*")]
		public string WildcardFilter
		{
			set
			{	
				// A new WildcardFilter is built on every set; it is used only while CustomFilter
				// is null.
				filter = new WildcardFilter(value);
			}
			get
			{
				return filter.Wildcard;
			}
		}

		/// <summary>
		/// Gets or sets which column to sort on.
		/// </summary>
		[Category("Behavior")]
		[Description("Column to use for sorting.")]
		[DefaultValue(FTPColumnHeader.ColumnType.Name)]
		public FTPColumnHeader.ColumnType SortColumn 
		{
			get
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortColumn may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				return ((FTPFileListSorter)fileListView.ListViewItemSorter).SortColumn.Type;
			}
			set
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortColumn may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				// Column types not listed here leave the current sort column unchanged.
				switch (value)
				{
					case FTPColumnHeader.ColumnType.Date:
						((FTPFileListSorter)fileListView.ListViewItemSorter).SortColumn = ColumnDate;
						break;
					case FTPColumnHeader.ColumnType.Name:
						((FTPFileListSorter)fileListView.ListViewItemSorter).SortColumn = ColumnName;
						break;
					case FTPColumnHeader.ColumnType.Size:
						((FTPFileListSorter)fileListView.ListViewItemSorter).SortColumn = ColumnSize;
						break;
				}
			}
		}

		/// <summary>
		/// Gets or set whether the list is sorted in ascending or descending order.
		/// </summary>
		[Category("Behavior")]
		[Description("Direction in which the column will be sorted.")]
		[DefaultValue(true)]
		public bool SortAscending 
		{
			get
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortAscending may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				return ((FTPFileListSorter)fileListView.ListViewItemSorter).Ascending;
			}
			set
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortAscending may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				((FTPFileListSorter)fileListView.ListViewItemSorter).Ascending = value;
			}
		}

		/// <summary>
		/// Should directories appear before files?
		/// </summary>
		[Category("Behavior")]
		[Description("Should directories be shown before files?")]
		[DefaultValue(true)]
		public bool SortDirsPrecedeFiles
		{
			get
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortAscending may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				return ((FTPFileListSorter)fileListView.ListViewItemSorter).DirsPrecedeFiles;
			}
			set
			{
				if (!(fileListView.ListViewItemSorter is FTPFileListSorter))
					throw new ApplicationException("SortAscending may only be accessed if ListViewItemSorter is of type FTPFileListSorter");
				((FTPFileListSorter)fileListView.ListViewItemSorter).DirsPrecedeFiles = value;
			}
		}

		/// <summary>
		/// Gets the context-menu displayed when the user right-clicks on a file or folder.
		/// </summary>
		[Category("Components")]
		[Browsable(false)]
		[Description("Context menu shown on right-click.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ContextMenu Menu
		{
			get { return itemMenu; }
		}

		/// <summary>
		/// Gets the menu-item that represents uploading a file or folder.
		/// </summary>
		[Category("Components")]
		[Description("Menu-item representing uploads.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MenuItem MenuItemUpload
		{
			get { return uploadMenuItem; }
		}

		/// <summary>
		/// Gets the menu-item that represents downloading a file or folder.
		/// </summary>
		[Category("Components")]
		[Description("Menu-item representing downloads.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MenuItem MenuItemDownload
		{
			get { return downloadMenuItem; }
		}

		/// <summary>
		/// Gets the menu-item that represents renaming a file or folder.
		/// </summary>
		[Category("Components")]
		[Description("Menu-item representing renaming.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MenuItem MenuItemRename
		{
			get { return renameMenuItem; }
		}
		
		/// <summary>
		/// Gets the menu-item that represents creating a new folder.
		/// </summary>
		[Category("Components")]
		[Description("Menu-item representing directory creation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MenuItem MenuItemCreateDirectory
		{
			get { return createDirMenuItem; }
		}

		/// <summary>
		/// Gets the menu-item that represents deleting a file or folder.
		/// </summary>
		[Category("Components")]
		[Description("Menu-item representing deleting.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MenuItem MenuItemDelete
		{
			get { return deleteMenuItem; }
		}

		/// <summary>
		/// Gets a collection of of checked indexes in the list view control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.CheckedIndexCollection CheckedIndices
		{
			get { return fileListView.CheckedIndices; }
		}

		/// <summary>
		/// Gets the collection containing the items that are checked in the list view control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListView.CheckedListViewItemCollection CheckedItems
		{
			get { return fileListView.CheckedItems; }
		}

		/// <summary>
		/// Gets the columns displayed in the list view control.
		/// </summary>
		[Browsable(false)]
		[MergableProperty(false)]
		public ListView.ColumnHeaderCollection Columns
		{
			get { return fileListView.Columns; }
		}

		/// <summary>
		/// Gets or sets the custom filter used to restrict the files which are displayed and transferred.
		/// You may explicitly set this to <code>null</code> to revert to using the wildcard filter.
		/// </summary>
		[Browsable(false)]
		[DefaultValue(null)]
		public FileFilter CustomFilter
		{
			get { return customFilter; }
			set { customFilter = value; }
		}

		/// <summary>
		/// Gets all the items in the list view control.
		/// </summary>
		[Browsable(false)]
		[MergableProperty(false)]
		public FTPFileListItem[] FileItems
		{
			get 
			{ 
				// The cast assumes every item in the list view is an FTPFileListItem; a plain
				// ListViewItem added directly would make ToArray throw.
				ArrayList list = new ArrayList(fileListView.Items);
				return (FTPFileListItem[])list.ToArray(typeof(FTPFileListItem));
			}
		}

		/// <summary>
		/// Gets the file currently with the focus.
		/// </summary>
		[Browsable(false)]
		[MergableProperty(false)]
		public FTPFileListItem FocusedFile
		{
			get { return ((FTPFileListItem)fileListView.FocusedItem); }
		}

		/// <summary>
		/// Gets or sets the sorter component used to sort items in the list.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public System.Collections.IComparer ListViewItemSorter 
		{
			get { return fileListView.ListViewItemSorter; }
			set { fileListView.ListViewItemSorter = value; }
		}

		/// <summary>
		/// Gets the files that are currently selected.
		/// </summary>
		[Browsable(false)]
		[MergableProperty(false)]
		public FTPFileListItem[] SelectedFileItems
		{
			get 
			{
				ArrayList list = new ArrayList();
				foreach(FTPFileListItem item in fileListView.SelectedItems)
				{
					// "." and ".." are kept out so transfer, rename, delete and drag never act on
					// the current or parent directory entries.
					if (item.FileInfo.Name != "." && item.FileInfo.Name != "..")
					{
						list.Add(item);
					}
				}
				return (FTPFileListItem[])list.ToArray(typeof(FTPFileListItem)); 
			}
		}

		/// <summary>
		/// Gets the item at the top of the list.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ListViewItem TopItem
		{
			get { return fileListView.TopItem; }
		}

		/// <summary>
		/// Initialization performed when the file-list loads.
		/// </summary>
		private void FTPFileList_Load(object sender, System.EventArgs e)
		{
			if (this.DesignMode) 
			{
				// At design time the first ExFTPConnection found in the container is linked
				// automatically, but only if none is set yet.
				if (this.Container != null && Connection == null)
				{
					ComponentCollection components = this.Container.Components; 
					foreach (object obj in components)
					{
						if (obj is ExFTPConnection)
						{
							this.Connection = (ExFTPConnection)obj;
							break ;
						}
					}
				}

				warningLabel.Visible = (Connection == null);
				warningLabel.BringToFront();
				
				// Add some empty items (cosmetic).
				this.fileListView.Items.Add((ListViewItem)this.CreateListViewItem ("Directory", true, 0, DateTime.Now));
                this.fileListView.Items.Add((ListViewItem)this.CreateListViewItem ("File", false, 1024, DateTime.Now));
			}
			else
			{
				// Menu items take the Allow* values once, at load; changing those properties later
				// does not update the menu.
				uploadMenuItem.Enabled     = AllowUpload;
				downloadMenuItem.Enabled   = AllowDownload; 
				deleteMenuItem.Enabled     = AllowDelete; 
				renameMenuItem.Enabled     = AllowRename;
				createDirMenuItem.Enabled  = AllowCreateDirectory;
			}
		}

		/// <summary>
		/// Invoked when the control is resized. 
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Not used.</param>
		private void FTPFileList_Resize(object sender, EventArgs e)
		{
			// Column 0 takes whatever width is left after the other columns, and a further 17
			// pixels are subtracted; it is assigned even if that comes out small or negative.
			int width = 0;
            
			for (int i = 1; i < fileListView.Columns.Count; i++)
			{
				width += fileListView.Columns[i].Width;
			}
            
			if (fileListView.Columns.Count > 0)
			{
				fileListView.Columns[0].Width = fileListView.ClientRectangle.Width - width - 17;
			}
		}

		/// <summary>
		/// Invoked when the user clicks on a column header.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Column information.</param>
		protected virtual void fileListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			if (fileListView.ListViewItemSorter is FTPFileListSorter)
			{
				FTPFileListSorter sorter = (FTPFileListSorter)fileListView.ListViewItemSorter;
				// Clicking the column already sorted toggles the direction, and clicking another
				// column starts it ascending.
				int newColumn = fileListView.Columns.IndexOf(sorter.SortColumn);
				if (e.Column == newColumn)
				{
					sorter.Ascending = !(sorter.Ascending);
				}
				else
				{
					sorter.Ascending = true;
					sorter.SortColumn = (FTPColumnHeader)fileListView.Columns[e.Column];
				}
                
				fileListView.Sort();
				// Refresh repaints the headers so the sort arrow moves to the new column or
				// direction.
				fileListView.Refresh();
			}
		}

		/// <summary>
		/// Invoked to draw the column headers.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Column information.</param>
		private void fileListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			// OwnerDraw is on, so the header has to paint its own background and text before the
			// arrow is added.
			e.DrawBackground();
			e.DrawText(TextFormatFlags.VerticalCenter);

			// Only FTPFileListSorter can be drawn here; any other sorter assigned through
			// ListViewItemSorter would make this cast throw.
			FTPFileListSorter currentSorter = (FTPFileListSorter)fileListView.ListViewItemSorter;
			// It will be null if called from the Designer
			if (currentSorter == null)
				return;
			int sortIndex = this.fileListView.Columns.IndexOf(currentSorter.SortColumn);

			if (e.ColumnIndex == sortIndex) 
			{
				int x = 0;
				for(int i=0; i < e.ColumnIndex; i++)
					x += this.Columns[i].Width;

				// The arrow sits 10 pixels inside the right edge of the sorted column, vertically
				// centred, and x adds up the widths of the columns to its left.
				Point centerPosition = new Point(x+e.Bounds.Width-10, e.Bounds.Height/2);
				// factor flips the triangle. Ascending (factor 1) gives points (cx-3,cy-3),
				// (cx+3,cy-3) and (cx,cy+3), a downward-pointing arrow; descending mirrors it
				// upward.
				int factor = this.Sorting == SortOrder.Ascending  ? 1 : -1;
				Point[] points = new Point[3] {
					new Point(centerPosition.X - factor*3, centerPosition.Y - factor*3),
					new Point(centerPosition.X + factor*3, centerPosition.Y - factor*3),
					new Point(centerPosition.X, centerPosition.Y + factor*3)
						};
				e.Graphics.FillPolygon(Brushes.DarkGray, points, System.Drawing.Drawing2D.FillMode.Alternate);
			}
		}
        
		/// <summary>
		/// Invoked to draw the items
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Item information.</param>
		private void fileListView_DrawItem(object sender, DrawListViewItemEventArgs e)
		{
			// Do-nothing. DrawColumnHeader event must be handled if DrawItem
			// is to be used
			e.DrawDefault = true;
		}

		/// <summary>
		/// Invoked to draw the sub-items
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">SubItem information.</param>
		private void fileListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			// The rows keep stock drawing; only the headers are custom.
			e.DrawDefault = true;
		}

		/// <summary>
		/// Invoked when the user double-clicks an item.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		protected virtual void fileListView_DoubleClick(object sender, System.EventArgs e)
		{ 	  
			try
			{
				Cursor = Cursors.WaitCursor;
				// Double-click acts only when exactly one item is selected and passes
				// forceTransfer as false, leaving the derived class free to open a directory
				// instead of transferring.
				if (fileListView.SelectedItems.Count == 1)
				{
					OnSelectItem((FTPFileListItem)fileListView.SelectedItems[0], false); 
				}
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Invoke when the user releases a mouse button.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Mouse event information.</param>
		protected virtual void fileListView_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				OnShowMenu(new Point(e.X, e.Y));
			}
		}

		/// <summary>
		/// Occurs after the label of a item in a  view has been edited. 
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Label edit event information.</param>
		protected virtual void fileListView_AfterLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
		{ 
			// A null label means the user left the edit without changing the text, so there is
			// nothing to rename.
			if (e.Label != null)
			{
				if (AfterLabelEdit != null)
				{
					// Subscribers get a fresh args object, and only its CancelEdit is read.
					// Cancelling there sets e.CancelEdit, so the list view restores the original
					// text.
					LabelEditEventArgs args = new LabelEditEventArgs(e.Item, e.Label);
					AfterLabelEdit(this, args);

					if (args.CancelEdit)
					{
						e.CancelEdit = true;
						return;
					}
				}

				bool fileExists = false;
				// Check for a duplicate filename
				foreach (ListViewItem item in fileListView.Items) 
				{
					// The comparison is exact and case-sensitive against every item, the edited
					// one included, so "a.txt" and "A.txt" count as different names.
					if (item.Text == e.Label)
					{
						fileExists = true;
						break;
					}
				}
		
		
				if (fileExists)
				{
					MessageBox.Show(this, messages.NameExistsMessage, messages.NameExistsTitle, 
						MessageBoxButtons.OK, MessageBoxIcon.Hand);

					e.CancelEdit = true;
					return;
				}
				else 
				{
					// FileItems is rebuilt from Items on every access, and e.Item indexes into it,
					// so the array order must match the list view order. The label is stored only
					// when OnNameChange returns true; the base version returns false, so every
					// rename is cancelled unless a derived class allows it.
					e.CancelEdit = (!OnNameChange(FileItems[e.Item], e.Label));
					if (!e.CancelEdit)
						FileItems[e.Item].FileName = e.Label;
				}
			}
		}

		/// <summary>
		/// Invoked when the user presses a key.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Key information.</param>
		protected virtual void fileListView_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode) 
			{
				case Keys.Delete:
					// The Delete key obeys AllowDelete here, but the menu item's Enabled state is
					// set only at load.
					if (allowDelete)
						DeleteSelectedItems();
					break;
				case Keys.F5:
					RefreshFileList();
					break;
			}
		}

		/// <summary>
		/// Invoked when an item is dragged.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Item information.</param>
		protected virtual void fileListView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e) 
		{
			// Dragging starts only when a derived class supplies data; the base GetDragData
			// returns null, so nothing is dragged.
			IDataObject data = GetDragData(SelectedFileItems);
			if (data != null)
			{
				DoDragDrop(data, DragDropEffects.Copy);
			}
		}

		/// <summary>
		/// Invoked when the 'Delete' menu-item is selected.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		private void OnDeleteClick (object sender, System.EventArgs e)
		{
			if (allowDelete)
				DeleteSelectedItems();
		}

		/// <summary>
		/// Invoked when the 'New Folder' menu-item is selected.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		private void OnNewDirClick (object sender, System.EventArgs e)
		{
			CreateDirectory();
		}

		/// <summary>
		/// Invoked when the 'Rename' menu-item is selected.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		private void OnRenameClick (object sender, System.EventArgs e)
		{
			if (AllowRename)
				RenameSelectedItem();
		}

		/// <summary>
		/// Invoked when the 'Download' menu-item is selected.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		private void OnDownloadClick(object sender, System.EventArgs e)
		{
			// Upload and Download do the same thing: each selected item is passed to OnSelectItem
			// with forceTransfer set, and the derived class decides the direction.
			TransferSelectedItems();
		}

		/// <summary>
		/// Invoked when the 'Upload' menu-item is selected.
		/// </summary>
		/// <param name="sender">The object that sent the event.</param>
		/// <param name="e">Not used.</param>
		private void OnUploadClick(object sender, System.EventArgs e)
		{   
			TransferSelectedItems();
		}

		/// <summary>
		/// Automatically create a directory in the current directory with an
		/// appropriate name e.g. "New Folder"
		/// </summary>
		public void CreateDirectory()
		{
			try 
			{
                string dirName;
                int iCnt = 1;

                // Add " (n)" to the dir name if dir name exists
                while (true)
                {
                    // The base name is the menu item's current text, so relabelling or localising
                    // "New Folder" changes the folder name too. Example: with "New Folder" and
                    // "New Folder (2)" already listed, iCnt reaches 3 and the name is "New Folder
                    // (3)"; the count "(1)" is never used.
                    dirName = createDirMenuItem.Text;
                    if (iCnt > 1)
                    {
                        dirName = dirName + " " + "(" + iCnt + ")";
                    }
                    bool dirExists = false;
                    // Names are compared exactly against what is listed now, not against the
                    // server, so a name hidden by the filter can still be chosen.
                    foreach (FTPFileListItem item in this.FileItems)
                    {
                        if (item.FileInfo.Name == dirName)
                        {
                            dirExists = true;
                            break;
                        }
                    }
                    if (dirExists)
                        iCnt++;
                    else
                        break;
                }
                    

				OnCreateDirectory(dirName);
			}
			catch (Exception e)
			{
				logger.Error(e.Message, e);
			}
		}

		/// <summary>
		/// Begins editing of selected file/dir if only one is selected
		/// </summary>
		public void RenameSelectedItem()
		{
			// Editing starts only for exactly one real selection; "." and ".." do not count.
			if (SelectedFileItems.Length == 1)
			{
				SelectedFileItems[0].BeginEdit();
			}
		}

		/// <summary>
		/// Queues selected files/dirs for transfer
		/// </summary>
		public void TransferSelectedItems()
		{ 
			
			try
			{
				Cursor = Cursors.WaitCursor;
				foreach (FTPFileListItem item in SelectedFileItems)
				{
					OnSelectItem(item, true);
				}
        
			}
			finally
			{
				Cursor = Cursors.Default;
			}

		}
		/// <summary>
		/// Deletes the selected items, asking the user for confirmation if required.
		/// </summary>
		public void DeleteSelectedItems()
		{
			// SelectedFileItems leaves out "." and "..", so selecting only the parent entry
			// deletes nothing and raises no DeletingFile event.
			if (SelectedFileItems.Length > 0)
			{
				// First check for deleting, we check DeletingFile's Cancel value
				// after we have invoked the delegates to see if deletion is cancelled
                CancelEventArgs args = new CancelEventArgs(false);
				// DeletingFile is raised once for the whole selection, before any prompt; handlers
				// read SelectedFileItems to see what is about to go.
				if (this.DeletingFile != null)
				{
					this.DeletingFile(this, args);
				}
				if (!args.Cancel)
				{
					// Ask for confirmation, if necessary
					bool deleteAll = false;
					// With more than one item a single confirmation covers them all; with exactly
					// one item ConfirmDelete asks per file instead. Turning promptOnDelete off
					// skips both prompts.
					if (SelectedFileItems.Length > 1 && promptOnDelete)
					{
						if (!ConfirmDeleteMultiple())
							return;
						else
							deleteAll = true;
					}
					// Copy the items because we can't delete from the list
					// that is under enumeration
					FTPFileListItem[] items = SelectedFileItems;
					foreach (FTPFileListItem item in items)
					{
						// Each item is deleted inside its own try, so one failure is logged and
						// the remaining items are still tried.
						try
						{
							// Prompt to delete each file?
							if (deleteAll || !promptOnDelete || ConfirmDelete(item.FileInfo.Name))
							{
								OnDeleteItem(item);
							}
						}
						catch (Exception e)
						{
							logger.Error(e.Message, e);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets a file list item given its filename
		/// </summary>
		/// <param name="fileName"> The file-name of the selected file</param>
		/// <param name="ignoreCase"> Ignore case in file-name comparison</param>
		/// <returns>FTPFileListItem or null if file is not found</returns>
		public FTPFileListItem FindFileListItem(string fileName, bool ignoreCase)
		{
			// Returns the first match in display order; with ignoreCase true, "A.TXT" finds
			// "a.txt".
			foreach (FTPFileListItem item in fileListView.Items)
			{
				if (String.Compare(fileName, item.FileInfo.Name, ignoreCase) == 0)
					return item;
			}
			return null;
		}
		
		/// <summary>
		/// Gets a file list item given its filename
		/// </summary>
		/// <param name="fileName"> The file-name of the selected file</param>
		/// <returns>FTPFileListItem or null if file is not found</returns>
		public FTPFileListItem FindFileListItem(string fileName)
		{
			foreach (FTPFileListItem item in fileListView.Items)
			{
				if (String.Compare(fileName, item.FileInfo.Name, false) == 0)
					return item;
			}
			return null;
		}

		#region Abstract Members

		/// <summary>
		/// Invoked when the user request a menu to be shown. 
		/// </summary>
		/// <param name="point">The point to show the menu</param>
		protected virtual void OnShowMenu(Point point)
		{
		}
		
		/// <summary>
		/// Invoked when an item in the list is selected.
		/// </summary>
		/// <param name="selectedItem">The item that the user has selected.</param>
		/// <param name="forceTransfer">Should the item be transferred in the other direction, regardless of the
		/// file's type?</param>
		protected virtual void OnSelectItem(
				FTPFileListItem selectedItem, bool forceTransfer)
		{
		}
		
		/// <summary>
		/// Invoked when the user has renamed an existing item.
		/// </summary>
		/// <param name="selectedItem">The item being renamed.</param>
		/// <param name="newName">The new name of the item.</param>
		/// <returns><p>true</p> if renaming is allowed by the implementor.</returns>
		protected virtual bool OnNameChange(FTPFileListItem selectedItem, string newName)
		{
			return false;
		}

		/// <summary>
		/// Invoked when the user has requested an item be deleted.
		/// </summary>
		/// <param name="fileItem">The item to delete.</param> 
		protected virtual void OnDeleteItem(FTPFileListItem fileItem)
		{
		}
		
		/// <summary>
		/// Invoked when a request has been made to create a new directory.
		/// </summary>
		/// <param name="name">The name of the directory to create.</param>
		protected virtual void OnCreateDirectory(string name)
		{
		}
		
		/// <summary>
		/// Invoked when a request for drag data is requested.
		/// </summary>
		/// <param name="items">The items to be dragged.</param>
		/// <returns>The data object to be dragged.</returns>
		protected virtual IDataObject GetDragData(FTPFileListItem[] items)
		{
			return null;
		}
		
		/// <summary>
		/// Invoked when a re-listing of the remote directory is required, e.g. when refresh is requested.
		/// </summary>
		public virtual void RefreshFileList()
		{
		}
		#endregion

		/// <summary>
		/// Displays a confirmation request.
		/// </summary>
		/// <returns>true if the user has confirmed a multiple-delete.</returns>
		private bool ConfirmDeleteMultiple()
		{
			return (MessageBox.Show(
				this, messages.DeleteMultiplePrompt, messages.DeleteTitle, 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == 
				DialogResult.Yes);
		}
        
		/// <summary>
		/// Displays a confirmation request.
		/// </summary>
		/// <param name="name">The name of the file to be deleted.</param>
		/// <returns>true if the user has confirmed their deletion.</returns>
		private bool ConfirmDelete(string name)
		{
			string question = string.Format(messages.DeletePrompt, name);
			return (MessageBox.Show(
				this, question, messages.DeleteTitle, 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == 
				DialogResult.Yes);
		}

		/// <summary>
		/// Creates an item in the list-view using the information contained in the passed
		/// file. The item's sub-items are created from the current column headers.
		/// </summary>
		/// <param name="file">The file this item represents.</param>
		protected virtual FTPFileListItem CreateListViewItem (FTPFile file)
		{
			// Index 2 for links and 1 as the generic fallback refer to images loaded from the
			// resource stream in InitializeComponent. Icons fetched later are appended after them,
			// so those first entries must keep their order.
			int imageIndex = -1;
			if (file.Link)
				imageIndex = 2;
			else
			{
                // The text after the first dot is the cache key, so "archive.tar.gz" gives
                // "tar.gz", while "readme" gives "" and uses the generic icon. A directory uses
                // the key "<DIR>", which GetIconFromExtension maps to the folder icon.
                string extension = "";
				if (file.Dir)
                    extension = "<DIR>";
				else if (file.Name.LastIndexOf(".") >= 0)
                    extension = file.Name.Substring(file.Name.IndexOf(".")+1);
                
                if (extension =="")
                    imageIndex = 1;
                else
                {
					// Is icon cached for the extension?
					if (!extensionIconMap.ContainsKey(extension))
					{
						// Each new extension costs one shell lookup and one image; later files
						// with the same extension reuse the cached index.
						try
						{
							Icon icon = GetIconFromExtension(extension);
							fileIconList.Images.Add(icon);
							// The new icon was just appended, so its index is Count - 1; the map
							// must be updated only after Images.Add succeeds.
							extensionIconMap[extension] = fileIconList.Images.Count -1;
						}
						catch (Exception e)
						{
							logger.Error("Error getting icon for {0}", e, new object[] {extension});
							// A failed lookup is cached as the generic icon, so the shell is not
							// asked again for that extension.
							extensionIconMap[extension] = 1; // Generic icon
						}
					}

					imageIndex = (int)extensionIconMap[extension];
                }

			}

			return new FTPFileListItem(file, fileListView.Columns, imageIndex);	
		}
        
		/// <summary>
		/// Creates an item in the list-view using the information contained in the passed
		/// file. The item's sub-items are created from the current column headers.
		/// </summary>
		/// <param name="name">The name of the file this item represents.</param>
		/// <param name="isDir">Directory indicator.</param>
		/// <param name="size">File size</param>
		/// <param name="modifiedDate">Date modified.</param>
		/// <returns>The created <code>ListViewItem</code>.</returns>
		protected virtual FTPFileListItem CreateListViewItem (string name, bool isDir, long size, DateTime modifiedDate)
		{
			return CreateListViewItem(new FTPFile(name, size, isDir, modifiedDate));
		}

		/// <summary>
		/// Queried to determine whether or not the passed file meets the criteria
		/// required to be listed to the user.
		/// </summary>
		/// <param name="file">The file of interest.</param>
		/// <returns>true if the file should be shown.</returns>
		protected bool ShowFile (FTPFile file)
		{
			// A custom filter fully replaces the wildcard; the two are never combined.
			if (customFilter != null)
				return customFilter(file);
			return filter.Accept(file);
		}

		/// <summary>
		/// Queried to determine whether or not the passed file-name meets the criteria
		/// required to be listed to the user.
		/// </summary>
		/// <param name="name">The name of the file of interest.</param>
		/// <returns>true if the file should be shown.</returns>
		protected bool ShowFile (string name, long size, DateTime lastModifiedTime)
		{
			// The name is wrapped as a non-directory entry, so filters see it as a plain file.
			return ShowFile(new FTPFile(name, size, false, lastModifiedTime));
		}

		/// <summary>
		///  Finds the list-item that represents the passed file.
		/// </summary>
		/// <param name="file">The file of interest.</param>
		/// <returns>The list-item or null if not found.</returns>
		protected FTPFileListItem FindItem (FTPFile file)
		{
			foreach (FTPFileListItem item in this.FileItems)
			{
				// Items are matched by reference, so an FTPFile with the same name from a fresh
				// listing will not be found.
				if (item.FileInfo == file)
					return item;
			}
			return null;
		}

		/// <summary>
		/// Invoked internally when an item is being edited
		/// </summary>
		/// <param name="label">Text to auto-resize label to</param>
		protected void AutoResizeLabel(Label label)
		{
			using (Graphics g = label.CreateGraphics())
			{
				int width = (int)g.MeasureString(label.Text, label.Font).Width;
				// The 3 extra pixels are added to the measured text width.
				label.Width = width + 3;
			}
		}

		/// <summary>
		/// Invoked internally when the user has keyed ctrl+<em>character</em>
		/// while focus is in a text-box. Some modifications may be made to the 
		/// passed text-box if shortcut keys are found.
		/// </summary>
		/// <param name="textBox">The text-box in which the user has typed.</param>
		/// <param name="e">Key pressed by the user.</param>
		/// <returns>true if a shortcut was processed.</returns>
		protected bool ProcessShortcuts (TextBox textBox, KeyEventArgs e)
		{
			// Only Ctrl combinations are handled; the return value tells the caller whether the
			// key was consumed.
			if (!e.Control)
				return false;
            
			// Check for various ctrl+<key> shortcuts
			switch (e.KeyCode)
			{
				case Keys.A:
					textBox.SelectAll();
					return true;
				case Keys.X:
					textBox.Cut();
					return true;
				case Keys.C:
					textBox.Copy();
					return true;
				case Keys.V:
					textBox.Paste();
					return true;
				case Keys.Z:
					textBox.Undo();
					return true;
			}
            
			return false;
		}

		/// <summary>
		/// Gets the default folder icon as used by the OS.
		/// </summary>
		public static Icon DefaultFolderIcon
		{
			get 
			{
				// Both static caches are filled on first use and kept for the life of the process.
				if (defaultFolderIcon == null)
				{
					defaultFolderIcon = GetIconFromExtension(null);
				}
				return defaultFolderIcon;				
			}
		}

		/// <summary>
		/// Gets the default folder image, as used by the OS.
		/// </summary>
		public static Image DefaultFolderImage
		{
			get 
			{
				if (defaultFolderImage == null)
				{
					defaultFolderImage = DefaultFolderIcon.ToBitmap();
				}
				return defaultFolderImage;				
			}
		}

		/// <summary>
		/// Gets the icon used by the operating system for a file with the
		/// specified extension. For example - the "txt" extension will return
		/// the Notepad icon. Passing in null as the extension will return the
		/// folder icon used for directories.
		/// </summary>
		/// <param name="extension">The file extension to obtain the icon of.
		/// If null is passed, a folder icon will be returned</param>
		/// <returns>The closed matching icon</returns>
		public static Icon GetIconFromExtension(string extension) 
		{   
			ShellFileInfo fi = new ShellFileInfo();

			if (extension == "<DIR>" || extension == null)
			{
				// Null and "<DIR>" both send an empty path, which is how the directory icon used
				// by CreateListViewItem and DefaultFolderIcon is obtained.
				SHGetFileInfo("", FILE_ATTRIBUTE_NORMAL, ref fi, 
					(uint)Marshal.SizeOf(fi), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_SMALLICON); 
			}
			else
			{
				// A string of two or more characters with a drive colon second or a leading
				// backslash is taken as a full path, so "C:\x.txt" or "\\host\x.txt" asks the
				// shell about that path itself. Anything else, such as "txt", goes to the else
				// branch.
				if (extension.Length >= 2 && (extension[1] == ':' || extension[0] == '\\'))
				{
					// Treat as a full path to a file
					SHGetFileInfo(extension, FILE_ATTRIBUTE_NORMAL, ref fi, 
						(uint)Marshal.SizeOf(fi), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_SMALLICON); 
				}
				else
				{
					// SHGFI_USEFILEATTRIBUTES makes the shell answer from the name "file.txt" and
					// FILE_ATTRIBUTE_NORMAL alone, so no such file has to exist on the local disk.
					SHGetFileInfo("file." + extension, FILE_ATTRIBUTE_NORMAL, ref fi, 
						(uint)Marshal.SizeOf(fi), SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_SMALLICON); 
				}
			}

			// The icon is built from the handle the shell wrote into fi; if the call filled
			// nothing in, that handle is zero.
			return Icon.FromHandle(fi.IconHandle); 		
		}

		#region IFTPComponent Members

		/// <summary>
		/// Links an <code>ExFTPConnection</code> from another component.
		/// </summary>
		/// <param name="component">The <code>IFTPComponent</code> component that link the
		/// <code>ExFTPConnection</code> from.</param>
		public override void LinkComponent(IFTPComponent component)
		{
			if (component is ExFTPConnection)
				Connection = (ExFTPConnection)component;
		}

		#endregion

		#region Static Members

		/// <summary>
		/// Holds default folder icon
		/// </summary>
		private static Icon  defaultFolderIcon  = null;

		/// <summary>
		/// Holds default folder image
		/// </summary>
		private static Image defaultFolderImage = null;

		/// <summary>
		/// Retrieves information about an object in the file system, such as a file,
		/// folder, directory, or drive root.
		/// </summary>
		[DllImport("shell32.dll")]
		static extern IntPtr SHGetFileInfo(string pszPath,
			uint dwFileAttributes,
			ref ShellFileInfo psfi,
			uint cbfileInfo,
			uint uFlags);

		/// <summary>
		/// File attribute normal
		/// </summary>
		private const uint FILE_ATTRIBUTE_NORMAL      = 0x00000080;

		/// <summary>
		/// Retrieve the icon of the file or directory
		/// </summary>
		private const uint  SHGFI_ICON                = 0x000000100; 
        
		/// <summary>
		/// system icon index
		/// </summary>           
		private const uint SHGFI_SYSICONINDEX        =  0x000004000; 
        
		/// <summary>
		/// Use the passed file attributes rather than accessing the file
		/// </summary>
		private const uint SHGFI_USEFILEATTRIBUTES   =  0x000000010; 

		/// <summary>
		/// Small icon size (16x16)
		/// </summary>
		private const uint SHGFI_SMALLICON           =  0x000000001; 

		/// <summary>
		/// A structure filled in by <code>SHGetFileInfo</code>.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] 
			private struct ShellFileInfo
		{
			/// <summary>
			/// The field order and the fixed string sizes of 260 and 80 set the native layout
			/// SHGetFileInfo writes into; Marshal.SizeOf of this struct is passed as its buffer
			/// size, so changing a field changes what the call expects.
			/// </summary>
			public IntPtr IconHandle;
			public IntPtr IconIndex;
			public uint Attributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
			public string DisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)]
			public string TypeName;
		};

		#endregion
		#region Messages Class
		/// <summary>
		/// Holds all the messages which are displayed
		/// </summary>
		public class Messages
		{
			/// <summary>
			/// {0} in deletePrompt is replaced with the file name by string.Format, so any literal
			/// brace in a custom prompt must be doubled.
			/// </summary>
			private string deleteCaption= "Deleting File(s)";
			private string deletePrompt = "Are you sure you want to delete '{0}'?";
			private string deleteMultiplePrompt = "Are you sure you want to delete the selected files?";
			private string dupeCaption  = "Invalid Name";
			private string dupePrompt   = "A file/folder with this name already exists.";

			/// <summary>
			/// Gets or sets the title of the message shown when rename fails due to the file-name
			/// already existing.
			/// </summary>
			[Category("Text")]
			[Description("Title of message-box shown when an attempt is made to rename a file or folder to a name that is already used by another file or folder.")]
			[DefaultValue("Invalid Name")]
			[Localizable(true)]
			public string NameExistsTitle
			{
				get { return dupeCaption; }
				set { dupeCaption = value; }
			}

			/// <summary>
			/// Gets or sets the message text that is shown when a rename fails due to the file-name
			/// already existing.
			/// </summary>
			[Category("Text")]
			[Description("Message shown when an attempt is made to rename a file or folder to a name already used by another file or folder.")]
			[DefaultValue("A file/folder with this name already exists.")]
			[Localizable(true)]
			public string NameExistsMessage
			{
				get { return dupePrompt; }
				set { dupePrompt = value; }
			}

			/// <summary>
			/// Gets or sets the title of the message shown when deletion takes place.
			/// </summary>
			[Category("Text")]
			[Description("Title of message-box displayed when a file is being deleted.")]
			[DefaultValue("Deleting File(s)")]
			[Localizable(true)]
			public string DeleteTitle
			{
				get { return deleteCaption; }
				set { deleteCaption = value; }
			}

			/// <summary>
			/// Gets or sets the message text that is shown when deletion is taking place. {0} is
			/// substituted with the name of the file.
			/// </summary>
			[Category("Text")]
			[Description("Prompt shown to user when a file is being deleted.  The file-name is substituted for '{0}'.")]
			[DefaultValue("Are you sure you want to delete '{0}'?")]
			[Localizable(true)]
			public string DeletePrompt
			{
				get { return deletePrompt; }
				set { deletePrompt = value; }
			}

			/// <summary>
			/// Gets or sets the message text that is shown when deletion of multiple files
			/// is taking place
			/// </summary>
			[Category("Text")]
			[Description("Prompt shown to user when two or more files are being deleted.")]
			[DefaultValue("Are you sure you want to delete the selected files?")]
			[Localizable(true)]
			public string DeleteMultiplePrompt
			{
				get { return deleteMultiplePrompt; }
				set { deleteMultiplePrompt = value; }
			}
		}
		#endregion
	}
}
