/*
 * Shows the user's shared files in a list view that switches between tile and details layouts, and
 * routes menu, keyboard, mouse and drag-and-drop actions on the selected files to the host and the
 * main application. The constructor restores the saved size, location and column layout,
 * subscribes to the host's file-list events and starts with the interface disabled. Each file-list
 * event queues PopulateListView on the GUI thread, which adds and removes ShareListItem rows by
 * comparing SharedFile objects, and each row then refreshes itself when its file raises
 * PropertyChanged. Icons are fetched from the shell per extension, badged with sync and sharing
 * decorations, and cached under one key in two image lists. A one-second timer, started when the
 * form is first shown, polls whether the form's corners are on top and raises the visibility
 * events on each change.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Deployment.Application;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;
using System.Globalization;
using System.Web;
using Drawing2D = System.Drawing.Drawing2D;

using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;
using EnterpriseDT.Net.ObroVo.Properties;
using ScrollNotify;
using Launcher;

namespace EnterpriseDT.Net.ObroVo.Forms
{
	public class ManageSharesForm : Form
	{
		/// <summary>
		/// Flags for SHGetFileInfo in GetIcon; SHGFI_SYSICONINDEX is added only for directory and
		/// absolute-path lookups, and SHGFI_USEFILEATTRIBUTES only for extension lookups, so that
		/// no real file has to exist.
		/// </summary>
		private const uint SHGFI_ICON = 0x100;
		private const uint SHGFI_SHELLICONSIZE = 0x4;
		private const uint SHGFI_SYSICONINDEX = 0x4000;
		private const uint SHGFI_USEFILEATTRIBUTES = 0x10;

		private Logger logger = Logger.GetLogger("ManageSharesForm");
		private Host The_Host;
		private MainApplication mainApp;
		/// <summary>
		/// Large icons, 38x32 each; index 0 is the new-share image and later entries are keyed by
		/// extension and decorations, appended together with smallImageList so that one index is
		/// valid in both lists.
		/// </summary>
		private System.Windows.Forms.ImageList m_fileIcons = new System.Windows.Forms.ImageList();
		/// <summary>
		/// Small icons; GetIconIndex adds to this list under the same key as m_fileIcons, and both
		/// lists start with one image, so their indices stay equal.
		/// </summary>
		private System.Windows.Forms.ImageList smallImageList = new System.Windows.Forms.ImageList();
		private DiagnosticsForm diagnosticsForm;
		/// <summary>
		/// Cleared the first time the form is shown visible, so that HandleFormShown captures the
		/// handle and starts the timer only once.
		/// </summary>
		private bool formLoading = true;
		/// <summary>
		/// Set on each file-list event; the list tooltip reports the time since then through
		/// ConstructDuration.
		/// </summary>
		private DateTime timeFilesLoaded = DateTime.MinValue;
		private List<Point> backgroundGrid = new List<Point>();
		/// <summary>
		/// Guards HandleToolTipPopup, which calls SetToolTip from inside the Popup event.
		/// </summary>
		private bool isUpdatingToolTip = false;
		/// <summary>
		/// Captured in HandleFormShown; until then IsFormVisible compares the corner windows
		/// against zero.
		/// </summary>
		private IntPtr thisFormHandle = IntPtr.Zero;
		/// <summary>
		/// Visibility seen on the previous timer tick, so the visibility events fire only when it
		/// changes.
		/// </summary>
		private bool m_formVisible;
		private Nullable<Point> mouseDownLocation;
		/// <summary>
		/// True when the mouse went down on an item that was already selected; only then does a
		/// left-button move start a file drag.
		/// </summary>
		private bool dragSelection;
		private ToolTip toolTip;
		private ListViewItem shareNewItem;
		/// <summary>
		/// Each event starts with an empty static handler, so raising it needs no null check.
		/// </summary>
		public event EventHandler ShareFile = IgnoreShareFile;
		public event EventHandler Configure = IgnoreConfigure;
		public event EventHandler FormBecameVisible = HandleFormBecameVisible;
		public event EventHandler FormBecameInvisible = HandleFormBecameInvisible;

		private System.ComponentModel.IContainer components;
		private ScrollAwareListView sharedFilesView;
		private System.Windows.Forms.ColumnHeader fileNameHeader;
		private System.Windows.Forms.ColumnHeader sizeHeader;
		private System.Windows.Forms.ColumnHeader statusHeader;
		private System.Windows.Forms.Button configureButton;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.ContextMenuStrip contextMenu;
		private System.Windows.Forms.ToolStripMenuItem removeMenuItem;
		private System.Windows.Forms.ToolStripMenuItem copyLinkMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openLinkMenuItem;
		private System.Windows.Forms.ToolStripMenuItem emailMenuItem;
		private System.Windows.Forms.ToolStripMenuItem propertiesMenuItem;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Button share;
		private System.Windows.Forms.ToolStripMenuItem syncMenuItem;
		private GradientPanel statusPanel;
		private System.Windows.Forms.Button help;
		private System.Windows.Forms.ImageList decorationIcons;
		private System.Windows.Forms.ToolStripMenuItem moreToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem forceUploadMenuItem;
		private System.Windows.Forms.ToolStripMenuItem forceDownloadMenuItem;
		private System.Windows.Forms.ToolStripMenuItem shareMenuItem;
		private System.Windows.Forms.ToolStripMenuItem stopSharingMenuItem;
		private System.Windows.Forms.Button syncAll;
		private System.Windows.Forms.ToolStripMenuItem openFileMenuItem;
		private System.Windows.Forms.Timer visibilityMonitorTimer;
		private System.Windows.Forms.ToolStripMenuItem sharePasswordMenuItem;
		private System.Windows.Forms.ToolStripMenuItem changePasswordMenuItem;
		private System.Windows.Forms.Button detailView;
		private System.Windows.Forms.Button tileView;
		private System.Windows.Forms.ColumnHeader modifiedHeader;
		private System.Windows.Forms.ColumnHeader expiresHeader;
		private System.Windows.Forms.ColumnHeader pathHeader;

		/// <summary>
		/// Called once in the constructor to give the list view the Explorer theme.
		/// </summary>
		[DllImport("uxtheme.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);
		[DllImport("shell32.dll")]
		private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, uint cbFileInfo, uint uFlags);
		/// <summary>
		/// Returns the window under a screen point; IsFormVisible uses it for each of the four
		/// corners.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern IntPtr WindowFromPoint(int x, int y);

		/// <summary>
		/// Order matters here: both image lists must hold the new-share image at index 0 before any
		/// item is created, and the sorter must be installed before SetDetailsViewConfiguration
		/// writes the saved sort column into it. The saved location is applied only when it lies in
		/// some screen's working area.
		/// </summary>
		public ManageSharesForm(MainApplication mainApp, Host host)
		{
			InitializeComponent();
			InitializeToolTips();
			this.The_Host = host;
			this.mainApp = mainApp;
			if (!Settings.Default.ManageFilesFormSize.IsEmpty) Size = Settings.Default.ManageFilesFormSize;
			if (Settings.Default.ManageFilesFormLocation != Point.Empty && IsOnScreen(Settings.Default.ManageFilesFormLocation))
			{
				StartPosition = FormStartPosition.Manual;
				Location = Settings.Default.ManageFilesFormLocation;
			}
			// Index 0 of both lists is the plus image centred in a 38x32 frame, which NewShareItem
			// uses through ImageIndex 0.
			m_fileIcons.ColorDepth = ColorDepth.Depth32Bit;
			m_fileIcons.ImageSize = new Size(38, 32);
			m_fileIcons.Images.Add(ConstrainImageSize(imageList1.Images[0], m_fileIcons.ImageSize));
			smallImageList.ColorDepth = ColorDepth.Depth32Bit;
			smallImageList.ImageSize = new Size(16, 16);
			smallImageList.Images.Add(ConstrainImageSize(imageList1.Images[0], m_fileIcons.ImageSize));
			SetWindowTheme(sharedFilesView.Handle, "Explorer", null);
			sharedFilesView.SmallImageList = smallImageList;
			sharedFilesView.LargeImageList = m_fileIcons;
			// Sorting starts by name, ascending; SetDetailsViewConfiguration may replace both from
			// the saved layout.
			ShareListItemSorter sorter = new ShareListItemSorter();
			sorter.SetSortColumn(fileNameHeader);
			sorter.SetSortAscending(true);
			sharedFilesView.ListViewItemSorter = sorter;
			host.FileListInitialized += new FileListEventHandler(HandleFileListInitialized);
			host.FileListUpdated += new FileListEventHandler(HandleFileListUpdated);
			SetDetailsViewConfiguration(Settings.Default.DetailsViewConfiguration);
			if (Settings.Default.ShowDetailsView)
			{
				ShowDetailsView();
			}
			else
			{
				ShowTileView();
			}
			// The list and share button stay disabled until EnableInterface is called.
			DisableInterface("Connecting...", null);
			// When starting minimized the form also stays off the taskbar; HandleFormShown then
			// closes it, and HandleFormClosed turns that close into hiding.
			WindowState = Settings.Default.StartMinimized ? FormWindowState.Minimized : FormWindowState.Normal;
			ShowInTaskbar = !Settings.Default.StartMinimized;
		}
		/// <summary>
		/// The Popup handler rebuilds the list's tooltip text for the item under the cursor each
		/// time the tooltip shows.
		/// </summary>
		private void InitializeToolTips()
		{
			this.toolTip = new ToolTip(this.components);
			this.toolTip.Active = true;
			// Tooltips stay up for up to 60 seconds, appear after half a second and reappear 100
			// ms after moving between controls.
			this.toolTip.AutoPopDelay = 60000;
			this.toolTip.InitialDelay = 500;
			this.toolTip.ReshowDelay = 100;
			this.toolTip.ShowAlways = true;
			this.toolTip.ToolTipIcon = ToolTipIcon.Info;
			this.toolTip.Popup += new PopupEventHandler(HandleToolTipPopup);
			this.toolTip.SetToolTip(this.sharedFilesView, "Your current shares");
			this.toolTip.SetToolTip(this.syncAll, "Synchronize all files");
			this.toolTip.SetToolTip(this.share, "Share a file");
			this.toolTip.SetToolTip(this.configureButton, "Settings");
			this.toolTip.SetToolTip(this.help, "Help");
		}
		/// <summary>
		/// Selects the row whose file is the very same object as the value, leaving other
		/// selections in place; a file with no row changes nothing.
		/// </summary>
		public SharedFile SelectedFile
		{
			set
			{
				foreach (ShareListItem item in GetFileListItems())
				{
					if (object.ReferenceEquals(item.File, value))
					{
						item.Selected = true;
						break;
					}
				}
			}
		}
		/// <summary>
		/// Determines if any corner of this form is visible on the desktop
		/// </summary>
		public bool IsFormVisible
		{
			// Samples the four corner pixels; for a form at (100, 50) sized 300x200 these are
			// (100,50), (399,50), (100,249) and (399,249). The result is true if any of them
			// returns this form's own handle, so a corner covered by another window or by a child
			// control does not count.
			get
			{
				int x = this.Location.X;
				int y = this.Location.Y;
				int x1 = this.Location.X + (this.Width - 1);
				int y1 = this.Location.Y + (this.Height - 1);
				IntPtr topLeftCornerHwnd = WindowFromPoint(x, y);
				IntPtr topRightCornerHwnd = WindowFromPoint(x1, y);
				IntPtr bottomLeftCornerHwnd = WindowFromPoint(x, y1);
				IntPtr bottomRightCornerHwnd = WindowFromPoint(x1, y1);
				return (thisFormHandle == topLeftCornerHwnd
						|| thisFormHandle == topRightCornerHwnd
						|| thisFormHandle == bottomLeftCornerHwnd
						|| thisFormHandle == bottomRightCornerHwnd);
			}
		}
		/// <summary>
		/// The sorter installed in the constructor; the cast holds as long as ListViewItemSorter is
		/// not replaced with another type.
		/// </summary>
		private ShareListItemSorter Sorter
		{
			get { return (ShareListItemSorter)sharedFilesView.ListViewItemSorter; }
		}

		/// <summary>
		/// Disables the share button and the list and shows the status text; with a non-null error
		/// the text turns red and a message box shows and logs the error.
		/// </summary>
		public void DisableInterface(string statusMessage, string errorMessage)
		{
			share.Enabled = sharedFilesView.Enabled = false;
			statusLabel.Visible = true;
			statusLabel.Text = statusMessage;
			statusLabel.ForeColor = errorMessage == null ? SystemColors.ControlText : Color.Red;
			if (errorMessage != null) MsgBox.ShowAndLog(this, errorMessage, statusMessage, null, logger);
		}
		/// <summary>
		/// Reverses DisableInterface, hiding the status label and resetting its colour.
		/// </summary>
		public void EnableInterface()
		{
			share.Enabled = sharedFilesView.Enabled = true;
			statusLabel.Visible = false;
			statusLabel.ForeColor = SystemColors.ControlText;
		}
		/// <summary>
		/// A row bound to one SharedFile; its five sub-items follow columns 1 to 5 and take those
		/// headers' names.
		/// </summary>
		private class ShareListItem : ListViewItem
		{
			private ListViewSubItem statusSubItem;
			private ListViewSubItem fileSizeSubItem;
			private ListViewSubItem modifiedDateSubItem;
			private ListViewSubItem expiryDateSubItem;
			private ListViewSubItem localFileSubItem;
			private SharedFile file;
			private ManageSharesForm owner;
			internal SharedFile File
			{
				get { return file; }
			}
			/// <summary>
			/// The columns collection must hold at least six headers, since indices 1 to 5 are
			/// read.
			/// </summary>
			internal ShareListItem(SharedFile file, ManageSharesForm owner, ListView.ColumnHeaderCollection columns)
			{
				// Needed so each sub-item keeps its own style instead of the item's.
				this.UseItemStyleForSubItems = false;
				this.file = file;
				file.PropertyChanged += new PropertyChangedEventHandler(HandleFilePropertyChanged);
				this.Text = GetFileDescription(file);
				this.ImageIndex = owner.GetIconIndex(file);
				this.fileSizeSubItem = SubItems.Add(new ListViewSubItem(this, GetFileSize()) { Name = columns[1].Name });
				this.statusSubItem = SubItems.Add(new ListViewSubItem(this, file.StatusText) { Name = columns[2].Name });
				this.modifiedDateSubItem = SubItems.Add(new ListViewSubItem(this, file.FileModifiedDateString) { Name = columns[3].Name });
				this.expiryDateSubItem = SubItems.Add(new ListViewSubItem(this, file.ExpiryString) { Name = columns[4].Name });
				this.localFileSubItem = SubItems.Add(new ListViewSubItem(this, file.LocalFilePath) { Name = columns[5].Name });
				this.owner = owner;
			}
			/// <summary>
			/// Property changes may arrive on any thread, so the refresh is queued on the GUI
			/// thread.
			/// </summary>
			private void HandleFilePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				Program.MainApplication.RunOnGuiThread(new MethodInvoker(UpdateFileListItem));
			}
			/// <summary>
			/// Builds "&lt;current&gt; of &lt;expected&gt;": the current part is the actual size
			/// while the remote copy is incomplete, the progress size during an upload or download,
			/// and absent otherwise.
			/// </summary>
			private string GetFileSize()
			{
				ByteSize fileSize = ByteSize.Undefined;
				if (file.SyncStatus == SyncStatus.RemoteIncomplete)
				{
					fileSize = file.ActualFileSize;
				}
				else if (file.FileStatus == SharedFileStatus.Uploading || file.FileStatus == SharedFileStatus.Downloading)
				{
					fileSize = file.ProgressSize;
				}
				StringBuilder sb = new StringBuilder();
				if ((long)fileSize != (long)ByteSize.Undefined)
				{
					sb.Append(fileSize.ToString(file.ProgressSize.Units != file.ActualFileSize.Units)).Append(" of ");
				}
				if ((long)file.ExpectedFileSize >= 0)
				{
					sb.Append(file.ExpectedFileSize.ToString());
				}
				else
				{
					// A negative expected size means unknown and shows as "? " followed by the KB
					// unit.
					sb.Append("? " + ByteUnits.KB);
				}
				return sb.ToString();
			}
			/// <summary>
			/// Each value is compared before it is assigned, so unchanged cells are not rewritten.
			/// </summary>
			private void UpdateFileListItem()
			{
				string newDescription = GetFileDescription(this.file);
				if (newDescription != this.Text) this.Text = newDescription;
				int newImageIndex = owner.GetIconIndex(this.file);
				if (newImageIndex != this.ImageIndex) this.ImageIndex = newImageIndex;
				string newFileSize = GetFileSize();
				if (fileSizeSubItem.Text != newFileSize) fileSizeSubItem.Text = newFileSize;
				string newStatus = file.StatusText;
				if (statusSubItem.Text != newStatus) statusSubItem.Text = newStatus;
				string newModified = file.FileModifiedDateString;
				if (modifiedDateSubItem.Text != newModified) modifiedDateSubItem.Text = newModified;
				string newExpiry = file.ExpiryString;
				if (expiryDateSubItem.Text != newExpiry) expiryDateSubItem.Text = newExpiry;
				if (localFileSubItem.Text != file.LocalFilePath) localFileSubItem.Text = file.LocalFilePath;
			}
		}
		/// <summary>
		/// Orders rows by the sort column's Tag; NewShareItem comes before everything, and tags
		/// with no case of their own fall back to a case-insensitive compare of the item text.
		/// </summary>
		private class ShareListItemSorter : IComparer
		{
			private ColumnHeader sortColumn;
			private bool sortAscending;
			public ColumnHeader SortColumn()
			{
				return sortColumn;
			}
			public void SetSortColumn(ColumnHeader column)
			{
				sortColumn = column;
			}
			public bool IsSortAscending()
			{
				return sortAscending;
			}
			internal void SetSortAscending(bool ascending)
			{
				sortAscending = ascending;
			}
			public int Compare(object x, object y)
			{
				// A null on either side counts as equal.
				if (x == null || y == null) return 0;
				// These return before the direction is applied, so the new-share tile stays first
				// in descending order too.
				if (x is NewShareItem) return -1;
				if (y is NewShareItem) return 1;
				ShareListItem itemX = (ShareListItem)x;
				ShareListItem itemY = (ShareListItem)y;
				int result;
				// The Tag must be a string; the headers carry name, size, status, modified,
				// expires or path, and name and path both use the default case.
				switch ((string)SortColumn().Tag)
				{
					case "size":
						long sizeX = (long)itemX.File.ExpectedFileSize;
						long sizeY = (long)itemY.File.ExpectedFileSize;
						result = sizeX > sizeY ? 1 : (sizeX < sizeY ? -1 : 0);
						break;
					case "status":
						result = string.Compare(itemX.File.StatusText, itemY.File.StatusText, true);
						break;
					case "modified":
						DateTime modifiedX = itemX.File.FileModifiedDateUTC;
						DateTime modifiedY = itemY.File.FileModifiedDateUTC;
						result = modifiedX > modifiedY ? 1 : (modifiedX < modifiedY ? -1 : 0);
						break;
					case "expires":
						// Both remaining times use the same now, so this orders by expiry date;
						// expiries 2 and 5 hours away compare as -1 when ascending.
						DateTime now = DateTime.UtcNow;
						TimeSpan remainingX = itemX.File.ExpiryDateUTC - now;
						TimeSpan remainingY = itemY.File.ExpiryDateUTC - now;
						result = remainingX > remainingY ? 1 : (remainingX < remainingY ? -1 : 0);
						break;
					default:
						result = string.Compare(itemX.Text, itemY.Text, true);
						break;
				}
				// Descending order flips the sign, so -1 becomes 1.
				return result * (IsSortAscending() ? 1 : -1);
			}
		}
		/// <summary>
		/// The tile shown first in tile view that starts a new share when clicked; up to three
		/// lines of a resource string become its title and two sub-items.
		/// </summary>
		public class NewShareItem : ListViewItem
		{
			public NewShareItem()
			{
				// Carriage returns are dropped so that \r\n and \n line endings split the same
				// way.
				string[] lines = Resources.newUploadLabel.Replace("\r", "").Split('\n');
				if (lines.Length > 0) this.Text = lines[0];
				if (lines.Length > 1) this.SubItems.Add(lines[1]);
				if (lines.Length > 2) this.SubItems.Add(lines[2]);
				// Index 0 is the centred plus image that the constructor puts in both image lists.
				this.ImageIndex = 0;
			}
		}
		/// <summary>
		/// Marks Decoration values that HasDecoration rejects, so no badge is drawn for them.
		/// </summary>
		private class SkipDecorationAttribute : Attribute
		{
		}
		/// <summary>
		/// Values other than None index decorationIcons, whose images are keyed tick, two arrows,
		/// double arrow, lock, link and exclamation in this order.
		/// </summary>
		private enum Decoration
		{
			[SkipDecoration]
			None = -1,
			[SkipDecoration]
			UpToDate = 0,
			UpdateServer = 1,
			UpdateLocal = 2,
			Conflict = 3,
			[SkipDecoration]
			Stored = 4,
			LinkShared = 5,
			Busy = 6,
		}
		/// <summary>
		/// Managed layout of the structure that SHGetFileInfo fills; the fixed string sizes must
		/// match the native structure.
		/// </summary>
		private struct ShellFileInfo
		{
			public IntPtr hIcon;
			public IntPtr iIcon;
			public uint attributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string displayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string typeName;
		}
		/// <summary>
		/// Rows are labelled with the remote path as it stands.
		/// </summary>
		private static string GetFileDescription(SharedFile file)
		{
			return String.Format("{0}", file.RemoteFilePath);
		}
		/// <summary>
		/// EndUpdate sits in finally so redrawing is resumed even if clearing throws.
		/// </summary>
		internal void ClearItems()
		{
			try
			{
				sharedFilesView.BeginUpdate();
				sharedFilesView.Items.Clear();
			}
			finally
			{
				sharedFilesView.EndUpdate();
			}
		}
		/// <summary>
		/// Unlike the SelectedFile setter, this clears the selection first and matches by exact
		/// remote path rather than object identity; only the first match is selected.
		/// </summary>
		internal void SelectFile(SharedFile file)
		{
			sharedFilesView.SelectedIndices.Clear();
			foreach (ListViewItem item in sharedFilesView.Items)
			{
				ShareListItem fileItem = item as ShareListItem;
				if (fileItem != null)
				{
					if (fileItem.File.RemoteFilePath == file.RemoteFilePath) { fileItem.Selected = true; break; }
				}
			}
		}
		/// <summary>
		/// Reconciles the list with the given files: files with no row get a new ShareListItem and
		/// rows whose file is not in the list are removed. With rows for A and B and files [B, C],
		/// C is added and A removed. The list is only touched when something changed or when tile
		/// view lacks its NewShareItem.
		/// </summary>
		private void PopulateListView(List<SharedFile> files)
		{
			List<SharedFile> newItems = new List<SharedFile>(files);
			foreach (SharedFile file in files)
			{
				// Every file is checked against every row, so the cost grows with files times
				// rows.
				foreach (ShareListItem item in GetFileListItems())
				{
					if (item.File == file) newItems.Remove(file);
				}
			}
			{
				// Records whether a NewShareItem is already in the list.
				bool firstFileSeen = false;
				List<ListViewItem> oldItems = new List<ListViewItem>();
				foreach (ListViewItem item in sharedFilesView.Items)
				{
					if (item is NewShareItem)
					{
						firstFileSeen = true;
					}
					else if (item is ShareListItem)
					{
						if (!files.Contains(((ShareListItem)item).File))
						{
							oldItems.Add(item);
						}
					}
				}
				// Tile view without a new-share tile gets one even when the files are unchanged.
				if ((!firstFileSeen && sharedFilesView.View == View.Tile) || newItems.Count > 0 || oldItems.Count > 0)
				{
					try
					{
						sharedFilesView.BeginUpdate();
						if (!firstFileSeen && sharedFilesView.View == View.Tile) shareNewItem = sharedFilesView.Items.Add(new NewShareItem());
						foreach (SharedFile file in newItems)
						{
							sharedFilesView.Items.Add(new ShareListItem(file, this, sharedFilesView.Columns));
						}
						foreach (ListViewItem item in oldItems)
						{
							sharedFilesView.Items.Remove(item);
						}
						// With nothing selected the second row is selected; the sorter keeps any
						// NewShareItem at index 0.
						if (sharedFilesView.SelectedIndices.Count == 0 && sharedFilesView.Items.Count > 1)
						{
							sharedFilesView.Items[1].Selected = true;
						}
					}
					finally
					{
						sharedFilesView.EndUpdate();
					}
				}
				{
					// The sync-all button shows only while at least one listed file is syncable.
					bool syncAvailable = false;
					foreach (ShareListItem item in GetFileListItems())
					{
						if (item.File.IsSyncable) { syncAvailable = true; break; }
					}
					syncAll.Visible = syncAvailable;
				}
			}
		}

		/// <summary>
		/// Combines the file's extension with a badge chosen from its sync status and one chosen
		/// from whether it is shared.
		/// </summary>
		private int GetIconIndex(SharedFile file)
		{
			return GetIconIndex(Path.GetExtension(file.RemoteFilePath), GetDecoration(file.SyncStatus), GetDecoration(file.IsCurrentlyShared));
		}

		// Get/create the icon for the given extension
		private int GetIconIndex(string extension, Decoration topLeft, Decoration bottomRight)
		{
			// An extension-less path gives "", which becomes "." so the key and the shell lookup
			// still have an extension.
			if (extension == "") extension = ".";
			// A conflicted, shared .txt file gives the key ".txt-Conflict-LinkShared"; each
			// distinct key is drawn once and reused.
			string key = extension + "-" + topLeft + "-" + bottomRight;
			if (!m_fileIcons.Images.ContainsKey(key))
			{
				m_fileIcons.Images.Add(key, DrawIconWithDecoration(GetIcon(extension, true), topLeft, bottomRight));
				Icon icon = GetIcon(extension, false);
				// The small list gets the plain icon under the same key; both lists are appended
				// together, so the large-list index returned below is valid in the small list too.
				smallImageList.Images.Add(key, icon);
			}
			return m_fileIcons.Images.IndexOfKey(key);
		}
		/// <summary>
		/// A missing or remote-updated local copy gives UpdateLocal, a local update or missing
		/// remote gives UpdateServer, RemoteIncomplete gives Busy, and uploading and other states
		/// give UpToDate, which draws no badge.
		/// </summary>
		private Decoration GetDecoration(SyncStatus syncStatus)
		{
			switch (syncStatus)
			{
				case SyncStatus.Conflict: return Decoration.Conflict;
				case SyncStatus.LocalMissing: return Decoration.UpdateLocal;
				case SyncStatus.LocalUpdated: return Decoration.UpdateServer;
				case SyncStatus.RemoteUpdated: return Decoration.UpdateLocal;
				case SyncStatus.RemoteMissing: return Decoration.UpdateServer;
				case SyncStatus.Uploading: return Decoration.UpToDate;
				case SyncStatus.RemoteIncomplete: return Decoration.Busy;
				default: return Decoration.UpToDate;
			}
		}
		/// <summary>
		/// LinkShared when shared; otherwise Stored, which draws no badge.
		/// </summary>
		private Decoration GetDecoration(bool isCurrentlyShared)
		{
			if (isCurrentlyShared) return Decoration.LinkShared;
			else return Decoration.Stored;
		}
		/// <summary>
		/// Center an image within the bounds of a given size, padding with transparent color.
		/// </summary>
		private Bitmap ConstrainImageSize(Image img, Size size)
		{
			// Draws at the centring offset; a 32x32 image in 38x32 lands at (3, 0), and an image
			// larger than the frame gets negative offsets and is cropped.
			Bitmap bitmap = new Bitmap(size.Width, size.Height);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.DrawImageUnscaled(img, (size.Width - img.Width) / 2, (size.Height - img.Height) / 2, img.Width, img.Height);
			}
			return bitmap;
		}
		/// <summary>
		/// Draws the shell icon at the top-left of a bitmap the size of the large list, then adds
		/// badges on the right edge: the first argument at position 1, the second at position 2.
		/// </summary>
		private Bitmap DrawIconWithDecoration(Icon icon, Decoration topLeft, Decoration bottomRight)
		{
			Size sz = m_fileIcons.ImageSize;
			Bitmap bitmap = new Bitmap(sz.Width, m_fileIcons.ImageSize.Height);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.DrawImageUnscaled(icon.ToBitmap(), 0, 0, icon.Width, icon.Height);
				if (HasDecoration(topLeft)) Superimpose(bitmap, g, 1, topLeft);
				if (HasDecoration(bottomRight)) Superimpose(bitmap, g, 2, bottomRight);
			}
			return bitmap;
		}
		private void Superimpose(Bitmap bitmap, Graphics g, int position, Decoration decoration)
		{
			// The enum value is the image index, so only values that pass HasDecoration reach
			// here.
			Image img = this.decorationIcons.Images[(int)decoration];
			// Right-aligned; position 1 sits on the bottom edge and position 2 one badge height
			// higher, so with a 32-pixel-high bitmap and 16-pixel badges they land at y 16 and y
			// 0.
			Point imagePos = new Point(bitmap.Width - img.Width, bitmap.Height - (this.decorationIcons.ImageSize.Height * position));
			g.DrawImageUnscaled(img, imagePos);
		}
		/// <summary>
		/// Finds the enum field by name through reflection and checks for SkipDecorationAttribute;
		/// None, UpToDate and Stored give false.
		/// </summary>
		private static bool HasDecoration(Decoration decoration)
		{
			return !(typeof(Decoration).GetField(decoration.ToString()).IsDefined(typeof(SkipDecorationAttribute), false));
		}
		/// <summary>
		/// "&lt;DIR&gt;" or null asks the shell with an empty path; a string with ':' second or
		/// starting with '\' is asked as a real path; anything else becomes "file." plus the
		/// extension, so ".pdf" gives "file..pdf", whose extension is still .pdf. The flag added is
		/// 0 when wantIconHandle is true and 1 otherwise.
		/// </summary>
		private static Icon GetIcon(string extension, bool wantIconHandle)
		{
			ShellFileInfo shinfo = new ShellFileInfo();
			uint smallIconFlag = (uint)(wantIconHandle ? 0 : 1);
			if (extension == "<DIR>" || extension == null)
			{
				SHGetFileInfo("", 128, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_SHELLICONSIZE | smallIconFlag);
			}
			else if (extension.Length >= 2 && (extension[1] == ':' || extension[0] == '\\'))
			{
				SHGetFileInfo(extension, 128, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_SHELLICONSIZE | smallIconFlag);
			}
			else
			{
				SHGetFileInfo("file." + extension, 128, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_ICON | SHGFI_SHELLICONSIZE | smallIconFlag | SHGFI_USEFILEATTRIBUTES);
			}
			return Icon.FromHandle(shinfo.hIcon);
		}
		/// <summary>
		/// Rebuilds the list's tooltip each time it pops: the title is the file path, then come the
		/// local path, sharing state, size and known dates, and a footer with the server address
		/// and time since the last file-list event. Over empty space only the footer is shown.
		/// </summary>
		private void HandleToolTipPopup(object sender, PopupEventArgs e)
		{
			// Use the isUpdatingToolTip flag to prevent recursion.
			if (isUpdatingToolTip) return;
			// Reset so a title from the previous item does not linger over empty space.
			this.toolTip.ToolTipTitle = "";
			try
			{
				isUpdatingToolTip = true;
				if (e.AssociatedControl == this.sharedFilesView)
				{
					StringBuilder sb = new StringBuilder();
					Point listPos = this.sharedFilesView.PointToClient(Cursor.Position);
					ShareListItem item = this.sharedFilesView.GetItemAt(listPos.X, listPos.Y) as ShareListItem;
					if (item != null)
					{
						SharedFile file = item.File;
						ShareFileInfo info = item.File.FileInfo;
						this.toolTip.ToolTipTitle = info.FilePath;
						sb.Append(Resources.localPath).Append(": ");
						if (string.IsNullOrEmpty(item.File.LocalFilePath))
						{
							sb.AppendLine(SharedFile.notKnownLabel);
						}
						else
						{
							sb.AppendLine(item.File.LocalFilePath);
						}
						sb.AppendLine();
						// The sharing line is chosen in order: stored only, expired, plain share,
						// password share.
						if (file.ShareType == ShareType.NoShare)
						{
							sb.AppendLine(Resources.tooltipStored);
						}
						else if (file.IsExpired)
						{
							sb.AppendFormat(Resources.tooltipExpired, The_Host.FormatUtcTimestamp(file.ExpiryDateUTC)).AppendLine();
						}
						else if (file.ShareType == ShareType.Share)
						{
							sb.AppendLine(Resources.tooltipShared);
						}
						else if (file.ShareType == ShareType.SharePassword)
						{
							sb.AppendLine(Resources.tooltipSharedPassword);
						}
						sb.AppendLine();
						ByteSize fileSize = (ByteSize)info.ActualFileSize;
						sb.Append(Resources.fileSize).Append(": ").Append(fileSize.ToString());
						// The exact byte count is added in brackets only when the size is shown in
						// a larger unit.
						if (fileSize.Units != ByteUnits.B) sb.AppendLine(string.Format(" ({0} {1})", fileSize.ToString(ByteUnits.B, false), Resources.bytes));
						sb.AppendLine();
						sb.Append(Resources.tooltipDates).AppendLine(": ");
						// A date equal to DateTime.MinValue counts as unknown and is left out.
						if (info.ShareCreatedDateUTC > DateTime.MinValue) sb.Append("  ").Append(Resources.tooltipCreatedDate).Append(": ").AppendLine(The_Host.FormatUtcTimestamp(info.ShareCreatedDateUTC));
						if (info.FileModifiedDateUTC > DateTime.MinValue) sb.Append("  ").Append(Resources.tooltipServerModifiedDate).Append(": ").AppendLine(The_Host.FormatUtcTimestamp(info.FileModifiedDateUTC));
						if (item.File.LocalFilePath != null)
						{
							if (File.Exists(item.File.LocalFilePath))
							{
								sb.Append("  ").Append(Resources.tooltipLocalModifiedDate).Append(": ");
								if (string.IsNullOrEmpty(item.File.LocalFilePath))
								{
									sb.Append("  ").AppendLine("-");
								}
								else
								{
									sb.Append("  ").AppendLine(The_Host.FormatUtcTimestamp(item.File.LocalFileModifiedDateUTC));
								}
							}
						}
						// Expiry is listed only for shared files, labelled as expired or expiring
						// by IsExpired.
						if (file.ShareType != ShareType.NoShare && info.ExpiryDateUTC > DateTime.MinValue) sb.Append("  ").Append(file.IsExpired ? Resources.tooltipExpiredDate : Resources.tooltipExpiresDate).Append(": ").AppendLine(The_Host.FormatUtcTimestamp(info.ExpiryDateUTC));
						if (info.SyncDateUTC > DateTime.MinValue) sb.Append("  ").Append(Resources.tooltipSyncDate).Append(": ").AppendLine(The_Host.FormatUtcTimestamp(info.SyncDateUTC));
						sb.AppendLine();
					}
					// The duration uses local time, matching timeFilesLoaded, which is set from
					// DateTime.Now.
					sb.AppendFormat(Resources.shareListToolTip, Settings.Default.ServerAddress, ConstructDuration(DateTime.Now - this.timeFilesLoaded));
					this.toolTip.SetToolTip(this.sharedFilesView, sb.ToString());
				}
			}
			finally
			{
				isUpdatingToolTip = false;
			}
		}
		private static void IgnoreShareFile(object sender, EventArgs e) { }
		private static void IgnoreConfigure(object sender, EventArgs e) { }
		/// <summary>
		/// Runs on the first visible show only: it stores the window handle for IsFormVisible,
		/// starts the visibility timer, and closes the form straight away when starting minimized.
		/// </summary>
		private void HandleFormShown(object sender, EventArgs e)
		{
			if (this.Visible && this.formLoading)
			{
				this.thisFormHandle = this.Handle;
				this.formLoading = false;
				visibilityMonitorTimer.Enabled = true;
				if (Settings.Default.StartMinimized) Close();
			}
		}
		/// <summary>
		/// Each time the form becomes visible it reapplies the saved size and, if still on a
		/// screen, the saved location, then updates the share button.
		/// </summary>
		private void HandleFormVisibleChanged(object sender, EventArgs e)
		{
			if (!this.Visible) return;
			if (!Settings.Default.ManageFilesFormSize.IsEmpty) Size = Settings.Default.ManageFilesFormSize;
			if (Settings.Default.ManageFilesFormLocation != Point.Empty && IsOnScreen(Settings.Default.ManageFilesFormLocation)) Location = Settings.Default.ManageFilesFormLocation;
			SetShareLinkVisibility();
		}
		/// <summary>
		/// True when the point lies in the working area of any screen, so a location saved on a
		/// monitor that is no longer attached is ignored.
		/// </summary>
		private bool IsOnScreen(Point location)
		{
			Screen[] screens = Screen.AllScreens;
			foreach (Screen screen in screens)
			{
				if (screen.WorkingArea.Contains(location)) return true;
			}
			return false;
		}
		/// <summary>
		/// Only the normal window state is stored, so minimized or maximized bounds do not replace
		/// the saved ones.
		/// </summary>
		private void HandleMoved(object sender, EventArgs e)
		{
			if (this.WindowState == FormWindowState.Normal)
			{
				Settings.Default.ManageFilesFormLocation = this.Location;
				SaveSettings();
			}
		}
		private void HandleResized(object sender, EventArgs e)
		{
			if (this.WindowState == FormWindowState.Normal)
			{
				Settings.Default.ManageFilesFormSize = this.Size;
				SaveSettings();
			}
		}
		private void SaveSettings()
		{
		}
		/// <summary>
		/// Saves the column layout on every close. Unless the application is exiting, the close is
		/// cancelled and the form hidden, and the tray notice shows only when the user closed it
		/// and the app does not start minimized.
		/// </summary>
		private void HandleFormClosed(object sender, FormClosingEventArgs e)
		{
			Settings.Default.DetailsViewConfiguration = this.SerializeDetailsView();
			Settings.Default.Save();
			// The form is only hidden, unless the application is exiting.
			if (!Program.MainApplication.IsExiting)
			{
				e.Cancel = true;
				Hide();
				if (!Settings.Default.StartMinimized && e.CloseReason == CloseReason.UserClosing)
				{
					MsgBox.Show(this,
						"ObroVo is still running, but has been put in the tray.  You can show it again by clicking on its icon, or close it by right-clicking on its icon and selecting 'Exit'.",
						"ObroVo Still Running", MessageBoxIcon.Asterisk, "stillRunning");
				}
			}
		}
		/// <summary>
		/// Only file drops are accepted, as copies; other data leaves the effect at none.
		/// </summary>
		private void HandleDragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
		}
		private void HandleDragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Drags started by this form carry a "ObroVo" marker, so dropping our own
				// files back onto the list does not store them again.
				if (e.Data.GetData("ObroVo") != null) return;
				// All dropped paths go to StoreFiles in a single call.
				List<string> fileList = new List<string>();
				foreach (string file in (string[])e.Data.GetData(DataFormats.FileDrop))
				{
					fileList.Add(file);
				}
				Program.MainApplication.StoreFiles(fileList.ToArray(), null, null);
			}
		}

		/// <summary>
		/// Ctrl+A selects all file rows, Ctrl+C puts the existing local copies of selected files on
		/// the clipboard as a file-drop list, Ctrl+V stores the clipboard's files, and Delete goes
		/// through the same confirmation and removal as the Remove menu item.
		/// </summary>
		private void HandleKeyUp(object sender, KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
			case Keys.A:
				if(e.Control)
				{
					// Ctrl+A skips the NewShareItem, which is present only in tile view.
					for(int i = 0; i < sharedFilesView.Items.Count; i++)
					{
						if (!(sharedFilesView.Items[i] is NewShareItem)) sharedFilesView.Items[i].Selected = true;
					}
					e.Handled = true;
				}
				break;
			case Keys.C:
				if(e.Control)
				{
					StringCollection filenames = new StringCollection();
					foreach(SharedFile f in GetSelectedFiles())
					{
						// Files with no local path or no local copy are skipped; with none left
						// the clipboard is not touched.
						if(f.LocalFilePath != null && File.Exists(f.LocalFilePath))
						{
							filenames.Add(f.LocalFilePath);
						}
					}
					if(filenames.Count > 0)
					{
						Clipboard.SetFileDropList(filenames);
					}
					e.Handled = true;
				}
				break;
			case Keys.V:
				if(e.Control)
				{
					StringCollection data = Clipboard.GetFileDropList();
					if(data != null && (data.Count >0))
					{
						string[] dataArray = new string[data.Count];
						data.CopyTo(dataArray, 0);
						Program.MainApplication.StoreFiles(dataArray,null,null);
						e.Handled = true;
					}
				}
				break;
			case Keys.Delete:
				HandleRemove(sender,e);
				break;
			}
		}

		/// <summary>
		/// Clears the selection before raising ShareFile.
		/// </summary>
		private void HandleShareFileInvoked(object sender, System.EventArgs e)
		{
			this.sharedFilesView.SelectedIndices.Clear();
			this.ShareFile(this, new System.EventArgs()); // Preserve anonymity of sender
		}

		private void HandleConfigureInvoked(object sender, System.EventArgs e)
		{
			this.Configure(this, e);
		}

		/// <summary>
		/// Sync runs for each syncable file in list order, so each conflict or missing local path
		/// can prompt separately.
		/// </summary>
		private void HandleSyncAll(object sender, System.EventArgs e)
		{
			foreach (ShareListItem item in GetFileListItems())
			{
				if (item.File.IsSyncable)
				{
					Sync(item.File);
				}
			}
		}

		/// <summary>
		/// Opens help/&lt;two-letter language&gt;/index.html beside the entry assembly, using
		/// help/en when the language folder is missing; a German culture looks in help/de first.
		/// </summary>
		private void HandleHelpClicked(object sender, System.EventArgs e)
		{
			string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			string helpDir = Path.Combine(directory, "help");
			string localizedDir = Path.Combine(helpDir, CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
			if (!Directory.Exists(localizedDir)) localizedDir = Path.Combine(helpDir, "en");
			string helpFile = Path.Combine(localizedDir, "index.html");
			if (!File.Exists(helpFile))
			{
				MsgBox.Show(this, "Could not find help file", "Error Showing Help", MessageBoxIcon.Error);
				return;
			}
			System.Diagnostics.Process.Start("\"" + helpFile + "\"");
		}
		/// <summary>
		/// Applies a saved layout such as
		/// {"columns":[{"name":"size","width":64,"displayIndex":1}],"sortColumn":"name","sortAscending":true}.
		/// Columns are re-added in the saved order, columns the layout omits follow, and display
		/// indices are set last. Any exception is logged, and if the column count changed by then
		/// the original columns are put back.
		/// </summary>
		private void SetDetailsViewConfiguration(string jsonText)
		{
			if (string.IsNullOrWhiteSpace(jsonText)) return;
			ColumnHeader[] originalColumns = new ColumnHeader[sharedFilesView.Columns.Count];
			((ICollection)sharedFilesView.Columns).CopyTo(originalColumns, 0);
			try
			{
				JsonObject config = (JsonObject)JsonSerializer.DeserializeObject(jsonText);
				Dictionary<string,ColumnHeader> headers = new Dictionary<string,ColumnHeader>();
				for(int i = 0; i < sharedFilesView.Columns.Count; i++)
				{
					ColumnHeader header = sharedFilesView.Columns[i];
					// Headers are keyed by their Tag, the same name SerializeDetailsView writes.
					headers[header.Tag.ToString()] = header;
				}
				sharedFilesView.Columns.Clear();
				JsonArray columns = (JsonArray)config["columns"];
				Dictionary<string,ColumnHeader> unvisitedHeaders = new Dictionary<string,ColumnHeader>(headers);
				for(int i = 0; i < columns.Count; i++)
				{
					JsonObject column = (JsonObject)columns[i];
					string columnName = (string)column["name"];
					// A name with no matching header throws and ends in the catch below.
					ColumnHeader header = headers[columnName];
					// The value is unboxed as long before narrowing, so the parser must produce a
					// boxed long here.
					header.Width = (int)(long)column["width"];
					sharedFilesView.Columns.Add(header);
					unvisitedHeaders.Remove(columnName);
				}
				foreach(KeyValuePair<string,ColumnHeader> kvp in unvisitedHeaders)
				{
					sharedFilesView.Columns.Add(kvp.Value);
				}
				// Display indices are set in a second pass, once every header is back in the
				// collection.
				for(int i = 0; i < columns.Count; i++)
				{
					JsonObject column = (JsonObject)columns[i];
					ColumnHeader header = headers[(string)column["name"]];
					header.DisplayIndex = (int)(long)column["displayIndex"];
				}
				Sorter.SetSortColumn(headers[(string)config["sortColumn"]]);
				Sorter.SetSortAscending((bool)config["sortAscending"]);
			}
			catch(Exception ex)
			{
				logger.Error(ex);
				if (sharedFilesView.Columns.Count != originalColumns.Length)
				{
					sharedFilesView.Columns.Clear();
					sharedFilesView.Columns.AddRange(originalColumns);
				}
			}
		}
		/// <summary>
		/// Writes one entry per column in collection order with its Tag, display index and width,
		/// plus the sort column's Tag and direction, in the format SetDetailsViewConfiguration
		/// reads.
		/// </summary>
		private string SerializeDetailsView()
		{
			JsonObject config = new JsonObject();
			JsonArray columns = new JsonArray();
			for(int i = 0; i < sharedFilesView.Columns.Count; i++)
			{
				JsonObject column = new JsonObject();
				ColumnHeader header = sharedFilesView.Columns[i];
				column["name"] = header.Tag.ToString();
				column["displayIndex"] = header.DisplayIndex;
				column["width"] = header.Width;
				columns.Add(column);
			}
			config["columns"] = columns;
			config["sortColumn"] = Sorter.SortColumn().Tag.ToString();
			config["sortAscending"] = Sorter.IsSortAscending();
			return JsonSerializer.SerializeObject(config);
		}
		/// <summary>
		/// Notes whether the press landed on a selected item, which decides whether a later move
		/// starts a drag.
		/// </summary>
		private void HandleListViewMouseDown(object sender, MouseEventArgs e)
		{
			this.mouseDownLocation = e.Location;
			ListViewItem item = this.sharedFilesView.GetItemAt(e.X, e.Y);
			this.dragSelection = (item != null && item.Selected);
		}
		/// <summary>
		/// Shows a hand cursor over items. While the left button is held after pressing on a
		/// selected item, it drags the existing local copies of the selection as a file drop, with
		/// an extra data format that HandleDragDrop checks to ignore drops back onto this form.
		/// </summary>
		private void HandleListViewMouseMove(object sender, MouseEventArgs e)
		{
			if (this.sharedFilesView.GetItemAt(e.X, e.Y) != null)
			{
				this.Cursor = Cursors.Hand;
			}
			else
			{
				this.Cursor = Cursors.Default;
			}
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left && dragSelection)
			{
				List<string> fileList = new List<string>();
				{
					foreach (SharedFile file in GetSelectedFiles())
					{
						if (file.LocalFilePath != null && File.Exists(file.LocalFilePath))
						{
							fileList.Add(file.LocalFilePath);
						}
					}
				}
				if (fileList.Count > 0)
				{
					DataObject data = new DataObject(DataFormats.FileDrop, fileList.ToArray());
					data.SetData("ObroVo", "");
					this.DoDragDrop(data, DragDropEffects.Copy);
				}
			}
		}
		/// <summary>
		/// A click with exactly Shift or exactly Control held only changes the selection. Otherwise
		/// a click on the new-share tile raises ShareFile and a click on a file row opens the
		/// context menu.
		/// </summary>
		private void HandleListViewMouseUp(object sender, MouseEventArgs e)
		{
			if (Control.ModifierKeys == Keys.Shift || Control.ModifierKeys == Keys.Control) return;
			ListViewItem item =  this.sharedFilesView.GetItemAt(e.X, e.Y);
			if (item is NewShareItem)
			{
				this.sharedFilesView.SelectedIndices.Clear();
				this.ShareFile(this, new System.EventArgs()); // Preserve anonymity of sender
			}
			else if (item is ShareListItem)
			{
				// X is at least the large icon width plus 3, which is 41 pixels with 38-pixel
				// icons.
				Point menuPoint = this.sharedFilesView.PointToScreen(new Point(Math.Max(this.m_fileIcons.ImageSize.Width + 3, e.X), e.Y));
				// Properties works on one file, so it is enabled only for a single selection.
				this.propertiesMenuItem.Enabled = (this.sharedFilesView.SelectedItems.Count == 1);
				this.contextMenu.Show(menuPoint);
			}
		}
		private void HandleListViewResize(object sender, EventArgs e)
		{
			SetShareLinkVisibility();
		}
		private void HandleListViewScroll(object sender, ScrollEventArgs e)
		{
			SetShareLinkVisibility();
		}

		private void HandleSwitchToTileView(object sender, System.EventArgs e)
		{
			if(sharedFilesView.View == View.Tile) return;
			ShowTileView();
		}

		private void HandleSwitchToDetailView(object sender, System.EventArgs e)
		{
			if(sharedFilesView.View == View.Details) return;
			ShowDetailsView();
		}

		/// <summary>
		/// Switches to tile view with hidden headers and default drawing, swaps the view buttons
		/// and hides the share button. It inserts a NewShareItem without checking for one, so it
		/// must not run while tile view is already showing.
		/// </summary>
		private void ShowTileView()
		{
			this.sharedFilesView.BeginUpdate();
			sharedFilesView.View = View.Tile;
			sharedFilesView.HeaderStyle = ColumnHeaderStyle.None;
			sharedFilesView.OwnerDraw = false;
			this.tileView.Visible = false;
			this.detailView.Visible = true;
			this.share.Visible = false;
			sharedFilesView.Items.Insert(0, new NewShareItem());
			this.sharedFilesView.EndUpdate();
			Settings.Default.ShowDetailsView = false;
			sharedFilesView.View = System.Windows.Forms.View.Details;
			sharedFilesView.View = System.Windows.Forms.View.Tile;
		}

		/// <summary>
		/// Turns on owner drawing for the header sort arrow and removes each NewShareItem, scanning
		/// backwards so removals do not shift indices still to be visited.
		/// </summary>
		private void ShowDetailsView()
		{
			this.sharedFilesView.BeginUpdate();
			sharedFilesView.View = View.Details;
			sharedFilesView.HeaderStyle = ColumnHeaderStyle.Clickable;
			sharedFilesView.OwnerDraw = true;
			this.tileView.Visible = true;
			this.detailView.Visible = false;
			this.share.Visible = true;
			for (int i = this.sharedFilesView.Items.Count - 1; i >= 0; i--)
			{
				if (this.sharedFilesView.Items[i] is NewShareItem)
				{
					this.sharedFilesView.Items.RemoveAt(i);
				}
			}
			this.sharedFilesView.EndUpdate();
			Settings.Default.ShowDetailsView = true;
		}

		/// <summary>
		/// Clicking a new column sorts by it in the current direction; clicking the sort column
		/// again flips the direction, and the invalidate redraws the header arrow.
		/// </summary>
		private void HandleColumnClick(object sender, ColumnClickEventArgs e)
		{
			ColumnHeader column = this.sharedFilesView.Columns[e.Column];
			if (column != Sorter.SortColumn())
			{
				Sorter.SetSortColumn(column);
			}
			else
			{
				Sorter.SetSortAscending(!Sorter.IsSortAscending());
			}
			this.sharedFilesView.Sort();
			this.sharedFilesView.Invalidate(true);
		}

		/// <summary>
		/// Draws the header normally, then a grey triangle 10 pixels left of the sort column's
		/// right edge: with ascending order its tip is at y 3 and its base at y 9, and descending
		/// order reverses it.
		/// </summary>
		private void HandleDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			e.DrawBackground();
			e.DrawText();
			ColumnHeader column = this.sharedFilesView.Columns[e.ColumnIndex];
			if (column == Sorter.SortColumn())
			{
				PointF p = new PointF(e.Bounds.Right - 10, 6);
				int dir = Sorter.IsSortAscending() ? 1 : -1;
				e.Graphics.FillPolygon(Brushes.DarkGray, new PointF[]{
					new PointF(p.X, p.Y - 3 * dir),
					new PointF(p.X + 3, p.Y + 3 * dir),
					new PointF(p.X - 3, p.Y + 3 * dir),
				});
			}
		}

		/// <summary>
		/// Items and sub-items use default drawing; owner drawing is needed only for the headers.
		/// </summary>
		private void Listview_DrawItem(object sender, DrawListViewItemEventArgs e)
		{
			e.DrawDefault = true;
		}
		private void Listview_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			e.DrawDefault = true;
		}
		/// <summary>
		/// File-list events may come from another thread; the timestamp is set here and the list
		/// update is queued on the GUI thread.
		/// </summary>
		private void HandleFileListInitialized(object sender, FileListEventArgs e)
		{
			this.timeFilesLoaded = DateTime.Now;
			Program.MainApplication.RunOnGuiThread(new MethodInvoker(delegate { this.PopulateListView(e.FileList); }));
		}

		private void HandleFileListUpdated(object sender, FileListEventArgs e)
		{
			this.timeFilesLoaded = DateTime.Now;
			Program.MainApplication.RunOnGuiThread(new MethodInvoker(delegate { this.PopulateListView(e.FileList); }));
		}

		/// <summary>
		/// Before the menu shows, labels are set for the selection count and each item's
		/// availability is worked out from the share types and states of the selected files.
		/// </summary>
		private void HandleContextMenuOpening(object sender, CancelEventArgs e)
		{
			bool multiple = this.sharedFilesView.SelectedItems.Count > 1;
			this.shareMenuItem.Text = multiple ? Resources.shareFile : Resources.shareFiles;
			this.sharePasswordMenuItem.Text = multiple ? Resources.shareFileWithPassword : Resources.shareFilesWithPassword;
			this.stopSharingMenuItem.Text = multiple ? Resources.stopSharingFile : Resources.stopSharingFiles;
			this.syncMenuItem.Text = multiple ? Resources.synchronizeFiles : Resources.synchronizeFile;
			this.removeMenuItem.Text = multiple ? Resources.removeShares : Resources.removeShare;
			this.copyLinkMenuItem.Text = multiple ? Resources.copyLinks : Resources.copyLink;
			this.openLinkMenuItem.Text = multiple ? Resources.openLinks : Resources.openLink;
			this.openFileMenuItem.Text = multiple ? Resources.openFiles : Resources.openFile;
			this.emailMenuItem.Text = multiple ? Resources.emailLinks : Resources.emailLink;
			this.propertiesMenuItem.Text = Resources.properties;
			this.forceDownloadMenuItem.Text = multiple ? Resources.forceDownloads : Resources.forceDownload;
			this.forceUploadMenuItem.Text = multiple ? Resources.forceUploads : Resources.forceUpload;
			bool selectionHasPasswordFile = GetSelectedFiles(ShareType.SharePassword).Count > 0;
			bool selectionHasSharedFile = GetSelectedFiles(ShareType.Share).Count > 0;
			// True when at least one selected file is shared, with or without a password.
			bool selectionHasSharedOrPasswordFile = selectionHasPasswordFile ? true : selectionHasSharedFile;
			bool selectionHasUnsharedFile = GetSelectedFiles(ShareType.NoShare).Count > 0;
			bool selectionHasMissingLocalFile = false;
			bool selectionHasSyncableFile = false;
			bool selectionHasRemoteIncompleteFile = false;
			bool selectionHasNotRemoteIncompleteFile = false;
			bool selectionHasDownloadingUploadingFile = false;
			bool selectionHasNotDownloadingUploadingFile = false;
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.SyncStatus == SyncStatus.RemoteIncomplete)
				{
					selectionHasRemoteIncompleteFile = true;
				}
				else
				{
					selectionHasNotRemoteIncompleteFile = true;
				}
				if (file.FileStatus == SharedFileStatus.Uploading || file.FileStatus == SharedFileStatus.Downloading)
				{
					selectionHasDownloadingUploadingFile = true;
				}
				else
				{
					selectionHasNotDownloadingUploadingFile = true;
				}
				if (!selectionHasSyncableFile && file.IsSyncable) selectionHasSyncableFile = true;
				if (!selectionHasMissingLocalFile && file.LocalFilePath != null && File.Exists(file.LocalFilePath)) selectionHasMissingLocalFile = true;
			}
			// The "Is" flags hold only when every selected file has the state; two uploading files
			// and one idle file give false for selectionIsDownloadingUploading.
			bool selectionIsRemoteIncomplete = selectionHasRemoteIncompleteFile && !selectionHasNotRemoteIncompleteFile;
			bool selectionIsDownloadingUploading = selectionHasDownloadingUploadingFile && !selectionHasNotDownloadingUploadingFile;
			this.shareMenuItem.Available = (selectionHasUnsharedFile || selectionHasPasswordFile) && !selectionIsDownloadingUploading;
			// Password sharing also needs host support and no password-shared file in the
			// selection.
			this.sharePasswordMenuItem.Available = The_Host.SupportsPasswordSharing && (selectionHasUnsharedFile || selectionHasSharedFile) && !selectionHasPasswordFile && !selectionIsDownloadingUploading;
			this.stopSharingMenuItem.Available = selectionHasSharedOrPasswordFile && !selectionIsDownloadingUploading;
			this.openLinkMenuItem.Available = this.copyLinkMenuItem.Available = this.emailMenuItem.Available = selectionHasSharedOrPasswordFile;
			// Changing the password is offered only when every selected file is password-shared.
			this.changePasswordMenuItem.Available = The_Host.SupportsPasswordSharing && selectionHasPasswordFile && !selectionHasUnsharedFile && !selectionHasSharedFile && !selectionIsDownloadingUploading;
			this.openFileMenuItem.Available = selectionHasMissingLocalFile;
			this.syncMenuItem.Available = selectionHasSyncableFile && !selectionIsRemoteIncomplete;
			this.forceDownloadMenuItem.Available = this.forceUploadMenuItem.Available = !selectionIsRemoteIncomplete;
			// More is hidden when none of its dropdown items is available.
			bool moreMenuItemVisible = false;
			foreach (ToolStripItem item in this.moreToolStripMenuItem.DropDownItems)
			{
				if (item is ToolStripMenuItem && item.Available)
				{
					moreMenuItemVisible = true;
					break;
				}
			}
			this.moreToolStripMenuItem.Available = moreMenuItemVisible;
		}
		private void HandleShareMenuItemClicked(object sender, System.EventArgs e)
		{
			ChangeSharing(ShareType.Share);
		}
		private void HandleSharePasswordMenuItemClicked(object sender, System.EventArgs e)
		{
			ChangeSharing(ShareType.SharePassword);
		}
		/// <summary>
		/// Applies a new password to the password-shared files in the selection, skipping any being
		/// transferred; cancelling the dialog changes nothing.
		/// </summary>
		private void HandleChangePasswordMenuItemClicked(object sender, System.EventArgs e)
		{
			PasswordForm dlg = new PasswordForm();
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			Program.MainApplication.ClearShareLinks();
			foreach (SharedFile file in GetSelectedFiles(ShareType.SharePassword))
			{
				if (file.FileStatus != SharedFileStatus.Downloading && file.FileStatus != SharedFileStatus.Uploading) The_Host.BeginChangeSharing(file, ShareType.SharePassword, dlg.Password, null);
			}
		}
		private void HandleStopSharingMenuItemClicked(object sender, System.EventArgs e)
		{
			ChangeSharing(ShareType.NoShare);
		}
		/// <summary>
		/// Asks for a password first when needed and returns on cancel. Each selected file that is
		/// not transferring and not already of the target type gets a share link, unless sharing is
		/// being stopped, and a host change with no expiry when stopping or the host's default
		/// expiry otherwise.
		/// </summary>
		private void ChangeSharing(ShareType shareType)
		{
			string password = null;
			if (shareType == ShareType.SharePassword)
			{
				PasswordForm dlg = new PasswordForm();
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				password = dlg.Password;
			}
			Program.MainApplication.ClearShareLinks();
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.FileStatus != SharedFileStatus.Downloading && file.FileStatus != SharedFileStatus.Uploading && file.ShareType != shareType)
				{
					if (shareType != ShareType.NoShare)
					{
						Program.MainApplication.AddShareLink(file);
					}
					The_Host.BeginChangeSharing(file, shareType, password, shareType == ShareType.NoShare ? new Nullable<DateTime>() : The_Host.GetDefaultExpiryTime());
				}
			}
		}
		/// <summary>
		/// Asks once for the whole selection, then starts removal of each selected file.
		/// </summary>
		private void HandleRemove(object sender, System.EventArgs e)
		{
			if (!MsgBox.Ask(this, "Are you sure you want to remove the selected file(s) from ObroVo?", "Removing Files")) return;
			foreach (SharedFile file in GetSelectedFiles())
			{
				The_Host.BeginRemoveFile(file);
			}
		}
		/// <summary>
		/// Copies the shared files' links both as HTML anchors, one per line, and as plain text;
		/// with no shared file selected nothing is copied.
		/// </summary>
		private void HandleCopyLink(object sender, System.EventArgs e)
		{
			List<SharedFile> files = GetSelectedFiles(ShareType.Share, ShareType.SharePassword);
			if (files.Count == 0) return;
			string plainLink = SharedFile.GetLinkText(files);
			string htmlLink = CommaSeparatedList.ToString(files, "\n",
				delegate(SharedFile file) { return string.Format("<a href='{0}'>{1}</a>", file.Url, file.RemoteFilePath); });
			ClipboardHelper.CopyToClipboard(htmlLink, plainLink);
		}
		private void HandleOpenLink(object sender, System.EventArgs e)
		{
			foreach (SharedFile file in GetSelectedFiles(ShareType.Share, ShareType.SharePassword))
			{
				// Each link is opened separately through the shell.
				System.Diagnostics.Process.Start(file.Url);
			}
		}
		private void HandleOpenFile(object sender, System.EventArgs e)
		{
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.LocalFilePath != null && File.Exists(file.LocalFilePath))
				{
					System.Diagnostics.Process.Start(file.LocalFilePath);
				}
			}
		}
		/// <summary>
		/// Builds a mailto URI: the subject lists the remote paths joined by ", ", and the body is
		/// the single link or "path: link" lines for several files. Plus signs from UrlEncode are
		/// turned into %20, so "a b" becomes "a%20b".
		/// </summary>
		private void HandleEmailLink(object sender, System.EventArgs e)
		{
			List<SharedFile> files = GetSelectedFiles(ShareType.Share, ShareType.SharePassword);
			string subject = CommaSeparatedList.ToString(files, ", ", delegate(SharedFile file) { return file.RemoteFilePath; });
			string body = files.Count == 1 ? files[0].Url :
				CommaSeparatedList.ToString(files, "\n", delegate(SharedFile file) { return string.Format("{0}: {1}", file.RemoteFilePath, file.Url); });
			string emailMessage = string.Format("mailto:someone@somewhere.com?Subject={0}&Body={1}",
				HttpUtility.UrlEncode(subject).Replace("+", "%20"), HttpUtility.UrlEncode(body).Replace("+", "%20"));
			System.Diagnostics.Process.Start(emailMessage);
		}
		private void HandlePropertiesMenuItemClicked(object sender, System.EventArgs e)
		{
			// Relies on exactly one selection, which HandleListViewMouseUp ensures by enabling
			// this item only then.
			SharedFile file = GetSelectedFiles()[0];
			FilePropertiesForm filePropertiesForm = new FilePropertiesForm(this.The_Host);
			filePropertiesForm.File = file.FileInfo;
			filePropertiesForm.LocalPath = file.LocalFilePath;
			// The handler updates the file from the edited info first, so the expiry sent to the
			// host is the edited one.
			filePropertiesForm.ChangesApplied += delegate(object sender2, FileDetailsEventArgs e2)
			{
				file.UpdateFromFileInfo(e2.File);
				The_Host.BeginChangeExpiryDate(file, file.ExpiryDateUTC);
			};
			filePropertiesForm.ShowDialog();
		}
		private void HandleSyncMenuItemClicked(object sender, System.EventArgs e)
		{
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.IsSyncable)
				{
					Sync(file);
				}
			}
		}
		/// <summary>
		/// With no local path the user first picks one, with PromptForFile's second argument true
		/// when the status is LocalUpdated; cancelling stops here. A conflict asks whether to keep
		/// the local copy (upload) or the server copy (download); other states go to the host's
		/// normal synchronize.
		/// </summary>
		private void Sync(SharedFile file)
		{
			if (string.IsNullOrEmpty(file.LocalFilePath))
			{
				bool promptToSave = (file.SyncStatus == SyncStatus.LocalUpdated);
				string[] files = MainApplication.PromptForFile(PathUtil.GetFileName(file.RemoteFilePath), promptToSave, false, false);
				if (files == null) return;
				file.LocalFilePath = files[0];
				// The chosen path is written to the host's file cache before any transfer starts.
				The_Host.WriteFileCache();
			}
			if (file.SyncStatus == SyncStatus.Conflict)
			{
				MsgBox msgBox = new MsgBox();
				msgBox.Icon = MessageBoxIcon.Question;
				msgBox.Title = "Conflict: " + file.RemoteFilePath;
				msgBox.Text = file.RemoteFilePath + "\n\nBoth the file on this computer and on the server have been updated since the last time they were synchronized.\n\nWhich one do you want to keep?";
				msgBox.Button1Text = "Local";
				msgBox.Button2Text = "Server";
				// YesNoCancel with renamed buttons, so Yes means Local and No means Server.
				msgBox.Buttons = MessageBoxButtons.YesNoCancel;
				DialogResult result = msgBox.ShowDialog(this);
				switch (result)
				{
					case DialogResult.Cancel: break;
					case DialogResult.Yes: The_Host.BeginUploading(file); break;
					case DialogResult.No: The_Host.BeginDownloading(file); break;
				}
			}
			else
			{
				The_Host.BeginSynchronize(file);
			}
		}
		/// <summary>
		/// For each selected file whose remote copy is complete, asks for a local file when none
		/// exists at the stored path, then starts an upload; cancelling a prompt ends the loop and
		/// leaves later files untouched.
		/// </summary>
		private void HandleForceUpload(object sender, System.EventArgs e)
		{
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.SyncStatus != SyncStatus.RemoteIncomplete)
				{
					if (string.IsNullOrEmpty(file.LocalFilePath) || !File.Exists(file.LocalFilePath))
					{
						string[] files = MainApplication.PromptForFile(Path.GetFileName(file.LocalFilePath), true, false, false);
						if (files == null) return;
						file.LocalFilePath = files[0];
						The_Host.WriteFileCache();
					}
					The_Host.BeginUploading(file);
				}
			}
		}
		/// <summary>
		/// Same as HandleForceUpload, but asks for a path only when none is stored, not when the
		/// stored file is missing.
		/// </summary>
		private void HandleForceDownload(object sender, System.EventArgs e)
		{
			foreach (SharedFile file in GetSelectedFiles())
			{
				if (file.SyncStatus != SyncStatus.RemoteIncomplete)
				{
					if (string.IsNullOrEmpty(file.LocalFilePath))
					{
						string[] files = MainApplication.PromptForFile(PathUtil.GetFileName(file.RemoteFilePath), false, false, false);
						if (files == null) return;
						file.LocalFilePath = files[0];
						The_Host.WriteFileCache();
					}
					The_Host.BeginDownloading(file);
				}
			}
		}

		/// <summary>
		/// Runs every second: restarts the host when it is not set up, then compares corner
		/// visibility with the last tick and raises FormBecameVisible or FormBecameInvisible on a
		/// change.
		/// </summary>
		private void visibilityMonitorTimer_Tick(object sender, System.EventArgs e)
		{
			if (!The_Host.IsSetup) The_Host.Restart();
			bool visible = IsFormVisible;
			if (!m_formVisible && visible) this.FormBecameVisible(this, new System.EventArgs()); // Preserve anonymity of sender
			else if (m_formVisible && !visible) this.FormBecameInvisible(this, new System.EventArgs()); // Preserve anonymity of sender
			m_formVisible = visible;
		}

		private static void HandleFormBecameVisible(object sender, System.EventArgs e) {}
		private static void HandleFormBecameInvisible(object sender, System.EventArgs e) {}
		/// <summary>
		/// In details view the share button always shows. In tile view it shows only when the
		/// centre of the first item's icon lies outside the list's client area, and an empty list
		/// hides it.
		/// </summary>
		private void SetShareLinkVisibility()
		{
			if (!this.Visible) return;
			if (sharedFilesView.View == View.Details)
			{
				this.share.Visible = true;
			}
			else
			{
				if (sharedFilesView.Items.Count == 0)
				{
					this.share.Visible = false;
					return;
				}
				Rectangle itemBounds = sharedFilesView.Items[0].GetBounds(ItemBoundsPortion.Icon);
				Point location = new Point(itemBounds.Left + (itemBounds.Width / 2), itemBounds.Top + (itemBounds.Height / 2));
				this.share.Visible = !this.sharedFilesView.ClientRectangle.Contains(location);
			}
		}
		/// <summary>
		/// Returns only the file rows, in list order, without NewShareItem.
		/// </summary>
		private List<ShareListItem> GetFileListItems()
		{
			List<ShareListItem> items = new List<ShareListItem>();
			foreach (ListViewItem item in this.sharedFilesView.Items)
			{
				if (item is ShareListItem) items.Add((ShareListItem)item);
			}
			return items;
		}
		/// <summary>
		/// Selected files filtered by share type; with no arguments every selected file is
		/// returned, and GetSelectedFiles(ShareType.Share, ShareType.SharePassword) gives only
		/// shared ones.
		/// </summary>
		private List<SharedFile> GetSelectedFiles(params ShareType[] shareType)
		{
			List<SharedFile> files = new List<SharedFile>();
			foreach (ShareListItem item in this.GetFileListItems())
			{
				if (item.Selected)
				{
					if (shareType.Length == 0 || Array.IndexOf(shareType, item.File.ShareType) >= 0)
					{
						files.Add(item.File);
					}
				}
			}
			return files;
		}
		/// <summary>
		/// Puts a duration into one unit: under 1 s gives 0 seconds and under 2 s gives 1 second,
		/// then whole seconds below a minute, 1 minute below 2, whole minutes below an hour, 1 hour
		/// below 2, then whole hours. 150 s gives 2 minutes and 59.9 s gives 59 seconds.
		/// </summary>
		private string ConstructDuration(TimeSpan diff)
		{
			double value;
			string units;
			if (diff.TotalSeconds < 1)
			{
				value = 0;
				units = Resources.seconds;
			}
			else if (diff.TotalSeconds < 2)
			{
				value = 1;
				units = Resources.second;
			}
			else if (diff.TotalMinutes < 1)
			{
				value = diff.TotalSeconds;
				units = Resources.seconds;
			}
			else if (diff.TotalMinutes < 2)
			{
				value = 1;
				units = Resources.minute;
			}
			else if (diff.TotalHours < 1)
			{
				value = diff.TotalMinutes;
				units = Resources.minutes;
			}
			else if (diff.TotalHours < 2)
			{
				value = 1;
				units = Resources.hour;
			}
			else
			{
				value = diff.TotalHours;
				units = Resources.hours;
			}
			// The cast truncates, so 3.9 hours shows as 3.
			return String.Format(Resources.durationFormat, (int)value, units);
		}
		/// <summary>
		/// Override default Dispose method so we can dispose components (e.g. context menu).
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Builds the controls and wires every handler in this class, including FormClosing to
		/// HandleFormClosed and the list view's scroll handler through AddScrollHandler.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ManageSharesForm));
			System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("ListViewGroup", System.Windows.Forms.HorizontalAlignment.Left);
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.syncMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.shareMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.sharePasswordMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.changePasswordMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stopSharingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.removeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.copyLinkMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.propertiesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.moreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.forceUploadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.forceDownloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openLinkMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openFileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.emailMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.decorationIcons = new System.Windows.Forms.ImageList(this.components);
			this.visibilityMonitorTimer = new System.Windows.Forms.Timer(this.components);
			this.sharedFilesView = new ScrollAwareListView();
			this.fileNameHeader = new System.Windows.Forms.ColumnHeader();
			this.sizeHeader = new System.Windows.Forms.ColumnHeader();
			this.statusHeader = new System.Windows.Forms.ColumnHeader();
			this.modifiedHeader = new System.Windows.Forms.ColumnHeader();
			this.expiresHeader = new System.Windows.Forms.ColumnHeader();
			this.pathHeader = new System.Windows.Forms.ColumnHeader();
			this.statusPanel = new GradientPanel();
			this.detailView = new System.Windows.Forms.Button();
			this.tileView = new System.Windows.Forms.Button();
			this.statusLabel = new System.Windows.Forms.Label();
			this.syncAll = new System.Windows.Forms.Button();
			this.share = new System.Windows.Forms.Button();
			this.configureButton = new System.Windows.Forms.Button();
			this.help = new System.Windows.Forms.Button();
			this.contextMenu.SuspendLayout();
			this.statusPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "plus32x32.png");
			// 
			// contextMenu
			// 
			this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.syncMenuItem,
			this.shareMenuItem,
			this.sharePasswordMenuItem,
			this.changePasswordMenuItem,
			this.stopSharingMenuItem,
			this.removeMenuItem,
			this.copyLinkMenuItem,
			this.propertiesMenuItem,
			this.moreToolStripMenuItem});
			this.contextMenu.Name = "contextMenu";
			this.contextMenu.Size = new System.Drawing.Size(201, 202);
			this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.HandleContextMenuOpening);
			// 
			// syncMenuItem
			// 
			this.syncMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("syncMenuItem.Image")));
			this.syncMenuItem.Name = "syncMenuItem";
			this.syncMenuItem.Size = new System.Drawing.Size(200, 22);
			this.syncMenuItem.Text = "S&ynchronize";
			this.syncMenuItem.ToolTipText = "Uploads the same file to the server again.";
			this.syncMenuItem.Click += new System.EventHandler(this.HandleSyncMenuItemClicked);
			// 
			// shareMenuItem
			// 
			this.shareMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("shareWithoutPasswordMenuItem.Image")));
			this.shareMenuItem.Name = "shareWithoutPasswordMenuItem";
			this.shareMenuItem.Size = new System.Drawing.Size(200, 22);
			this.shareMenuItem.Text = "&Share without password";
			this.shareMenuItem.Visible = false;
			this.shareMenuItem.Click += new System.EventHandler(this.HandleShareMenuItemClicked);
			// 
			// sharePasswordMenuItem
			// 
			this.sharePasswordMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("sharePasswordMenuItem.Image")));
			this.sharePasswordMenuItem.Name = "sharePasswordMenuItem";
			this.sharePasswordMenuItem.Size = new System.Drawing.Size(200, 22);
			this.sharePasswordMenuItem.Text = "S&hare with password";
			this.sharePasswordMenuItem.Click += new System.EventHandler(this.HandleSharePasswordMenuItemClicked);
			// 
			// changePasswordMenuItem
			// 
			this.changePasswordMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("changePasswordMenuItem.Image")));
			this.changePasswordMenuItem.Name = "changePasswordMenuItem";
			this.changePasswordMenuItem.Size = new System.Drawing.Size(200, 22);
			this.changePasswordMenuItem.Text = "C&hange password";
			this.changePasswordMenuItem.Click += new System.EventHandler(this.HandleChangePasswordMenuItemClicked);
			// 
			// stopSharingMenuItem
			// 
			this.stopSharingMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("stopSharingMenuItem.Image")));
			this.stopSharingMenuItem.Name = "stopSharingMenuItem";
			this.stopSharingMenuItem.Size = new System.Drawing.Size(200, 22);
			this.stopSharingMenuItem.Text = "S&top sharing";
			this.stopSharingMenuItem.Click += new System.EventHandler(this.HandleStopSharingMenuItemClicked);
			// 
			// removeMenuItem
			// 
			this.removeMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("removeMenuItem.Image")));
			this.removeMenuItem.Name = "removeMenuItem";
			this.removeMenuItem.Size = new System.Drawing.Size(200, 22);
			this.removeMenuItem.Text = "&Remove";
			this.removeMenuItem.ToolTipText = "Remove the selected file(s) from the server.";
			this.removeMenuItem.Click += new System.EventHandler(this.HandleRemove);
			// 
			// copyLinkMenuItem
			// 
			this.copyLinkMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyLinkMenuItem.Image")));
			this.copyLinkMenuItem.Name = "copyLinkMenuItem";
			this.copyLinkMenuItem.Size = new System.Drawing.Size(200, 22);
			this.copyLinkMenuItem.Text = "&Copy link to clipboard";
			this.copyLinkMenuItem.ToolTipText = "Copies the share-link(s) to the clipboard.";
			this.copyLinkMenuItem.Click += new System.EventHandler(this.HandleCopyLink);
			// 
			// propertiesMenuItem
			// 
			this.propertiesMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("propertiesMenuItem.Image")));
			this.propertiesMenuItem.Name = "propertiesMenuItem";
			this.propertiesMenuItem.Size = new System.Drawing.Size(200, 22);
			this.propertiesMenuItem.Text = "&Properties";
			this.propertiesMenuItem.ToolTipText = "Edit share details.";
			this.propertiesMenuItem.Click += new System.EventHandler(this.HandlePropertiesMenuItemClicked);
			// 
			// moreToolStripMenuItem
			// 
			this.moreToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.forceUploadMenuItem,
			this.forceDownloadMenuItem,
			this.openLinkMenuItem,
			this.openFileMenuItem,
			this.emailMenuItem});
			this.moreToolStripMenuItem.Name = "moreToolStripMenuItem";
			this.moreToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
			this.moreToolStripMenuItem.Text = "&More";
			// 
			// forceUploadMenuItem
			// 
			this.forceUploadMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("forceUploadMenuItem.Image")));
			this.forceUploadMenuItem.Name = "forceUploadMenuItem";
			this.forceUploadMenuItem.Size = new System.Drawing.Size(191, 22);
			this.forceUploadMenuItem.Text = "Force &upload";
			this.forceUploadMenuItem.Click += new System.EventHandler(this.HandleForceUpload);
			// 
			// forceDownloadMenuItem
			// 
			this.forceDownloadMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("forceDownloadMenuItem.Image")));
			this.forceDownloadMenuItem.Name = "forceDownloadMenuItem";
			this.forceDownloadMenuItem.Size = new System.Drawing.Size(191, 22);
			this.forceDownloadMenuItem.Text = "Force &download";
			this.forceDownloadMenuItem.Click += new System.EventHandler(this.HandleForceDownload);
			// 
			// openLinkMenuItem
			// 
			this.openLinkMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("openLinkMenuItem.Image")));
			this.openLinkMenuItem.Name = "openLinkMenuItem";
			this.openLinkMenuItem.Size = new System.Drawing.Size(191, 22);
			this.openLinkMenuItem.Text = "&Open link in browser";
			this.openLinkMenuItem.ToolTipText = "Opens the share-link in the browser on your machine.";
			this.openLinkMenuItem.Click += new System.EventHandler(this.HandleOpenLink);
			// 
			// openFileMenuItem
			// 
			this.openFileMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("openFileMenuItem.Image")));
			this.openFileMenuItem.Name = "openFileMenuItem";
			this.openFileMenuItem.Size = new System.Drawing.Size(191, 22);
			this.openFileMenuItem.Text = "Open &file";
			this.openFileMenuItem.Click += new System.EventHandler(this.HandleOpenFile);
			// 
			// emailMenuItem
			// 
			this.emailMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("emailMenuItem.Image")));
			this.emailMenuItem.Name = "emailMenuItem";
			this.emailMenuItem.Size = new System.Drawing.Size(191, 22);
			this.emailMenuItem.Text = "&Email link to someone";
			this.emailMenuItem.ToolTipText = "Create a new e-mail message containing the share link(s).";
			this.emailMenuItem.Click += new System.EventHandler(this.HandleEmailLink);
			// 
			// decorationIcons
			// 
			this.decorationIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("decorationIcons.ImageStream")));
			this.decorationIcons.TransparentColor = System.Drawing.Color.Transparent;
			this.decorationIcons.Images.SetKeyName(0, "tick.png");
			this.decorationIcons.Images.SetKeyName(1, "arrow-right-yellow.png");
			this.decorationIcons.Images.SetKeyName(2, "arrow-left-yellow.png");
			this.decorationIcons.Images.SetKeyName(3, "arrow-leftright-red.png");
			this.decorationIcons.Images.SetKeyName(4, "lock.png");
			this.decorationIcons.Images.SetKeyName(5, "world_link.png");
			this.decorationIcons.Images.SetKeyName(6, "exclamation.png");
			// 
			// visibilityMonitorTimer
			// 
			this.visibilityMonitorTimer.Interval = 1000;
			this.visibilityMonitorTimer.Tick += new System.EventHandler(this.visibilityMonitorTimer_Tick);
			// 
			// sharedFilesView
			// 
			this.sharedFilesView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.sharedFilesView.AllowColumnReorder = true;
			this.sharedFilesView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.sharedFilesView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.fileNameHeader,
			this.sizeHeader,
			this.statusHeader,
			this.modifiedHeader,
			this.expiresHeader,
			this.pathHeader});
			this.sharedFilesView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.sharedFilesView.FullRowSelect = true;
			listViewGroup1.Header = "ListViewGroup";
			listViewGroup1.Name = "Localhost";
			this.sharedFilesView.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
			listViewGroup1});
			this.sharedFilesView.HideSelection = false;
			this.sharedFilesView.LargeImageList = this.imageList1;
			this.sharedFilesView.Location = new System.Drawing.Point(0, 0);
			this.sharedFilesView.MinimumSize = new System.Drawing.Size(176, 125);
			this.sharedFilesView.Name = "sharedFilesView";
			this.sharedFilesView.OwnerDraw = true;
			this.sharedFilesView.ShowGroups = false;
			this.sharedFilesView.ShowItemToolTips = true;
			this.sharedFilesView.Size = new System.Drawing.Size(703, 202);
			this.sharedFilesView.SmallImageList = this.imageList1;
			this.sharedFilesView.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.sharedFilesView.TabIndex = 0;
			this.sharedFilesView.TileSize = new System.Drawing.Size(195, 42);
			this.sharedFilesView.UseCompatibleStateImageBehavior = false;
			this.sharedFilesView.View = System.Windows.Forms.View.Tile;
			this.sharedFilesView.AddScrollHandler(new System.Windows.Forms.ScrollEventHandler(this.HandleListViewScroll));
			this.sharedFilesView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.HandleColumnClick);
			this.sharedFilesView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.HandleDrawColumnHeader);
			this.sharedFilesView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.Listview_DrawItem);
			this.sharedFilesView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.Listview_DrawSubItem);
			this.sharedFilesView.DragDrop += new System.Windows.Forms.DragEventHandler(this.HandleDragDrop);
			this.sharedFilesView.DragEnter += new System.Windows.Forms.DragEventHandler(this.HandleDragEnter);
			this.sharedFilesView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.HandleKeyUp);
			this.sharedFilesView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.HandleListViewMouseDown);
			this.sharedFilesView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.HandleListViewMouseMove);
			this.sharedFilesView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.HandleListViewMouseUp);
			this.sharedFilesView.Resize += new System.EventHandler(this.HandleListViewResize);
			// 
			// fileNameHeader
			// 
			this.fileNameHeader.Name = "fileNameHeader";
			this.fileNameHeader.Tag = "name";
			this.fileNameHeader.Text = "Name";
			this.fileNameHeader.Width = 174;
			// 
			// sizeHeader
			// 
			this.sizeHeader.Name = "sizeHeader";
			this.sizeHeader.Tag = "size";
			this.sizeHeader.Text = "Size";
			this.sizeHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.sizeHeader.Width = 64;
			// 
			// statusHeader
			// 
			this.statusHeader.Name = "statusHeader";
			this.statusHeader.Tag = "status";
			this.statusHeader.Text = "Status";
			this.statusHeader.Width = 137;
			// 
			// modifiedHeader
			// 
			this.modifiedHeader.Name = "modifiedHeader";
			this.modifiedHeader.Tag = "modified";
			this.modifiedHeader.Text = "Modified";
			this.modifiedHeader.Width = 123;
			// 
			// expiresHeader
			// 
			this.expiresHeader.Name = "expiresHeader";
			this.expiresHeader.Tag = "expires";
			this.expiresHeader.Text = "Expires";
			this.expiresHeader.Width = 115;
			// 
			// pathHeader
			// 
			this.pathHeader.Name = "pathHeader";
			this.pathHeader.Tag = "path";
			this.pathHeader.Text = "Path";
			this.pathHeader.Width = 213;
			// 
			// statusPanel
			// 
			this.statusPanel.BackColor = System.Drawing.SystemColors.Window;
			this.statusPanel.Color1 = System.Drawing.Color.White;
			this.statusPanel.Color2 = System.Drawing.Color.LightGray;
			this.statusPanel.Controls.Add(this.detailView);
			this.statusPanel.Controls.Add(this.tileView);
			this.statusPanel.Controls.Add(this.statusLabel);
			this.statusPanel.Controls.Add(this.syncAll);
			this.statusPanel.Controls.Add(this.share);
			this.statusPanel.Controls.Add(this.configureButton);
			this.statusPanel.Controls.Add(this.help);
			this.statusPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.statusPanel.Location = new System.Drawing.Point(0, 202);
			this.statusPanel.Mode = Drawing2D.LinearGradientMode.Vertical;
			this.statusPanel.Name = "statusPanel";
			this.statusPanel.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
			this.statusPanel.Size = new System.Drawing.Size(703, 31);
			this.statusPanel.TabIndex = 7;
			// 
			// detailView
			// 
			this.detailView.BackColor = System.Drawing.SystemColors.Control;
			this.detailView.Dock = System.Windows.Forms.DockStyle.Right;
			this.detailView.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.detailView.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.detailView.Image = ((System.Drawing.Image)(resources.GetObject("detailView.Image")));
			this.detailView.Location = new System.Drawing.Point(595, 3);
			this.detailView.Name = "detailView";
			this.detailView.Size = new System.Drawing.Size(25, 25);
			this.detailView.TabIndex = 10;
			this.detailView.TabStop = false;
			this.detailView.UseVisualStyleBackColor = false;
			this.detailView.Click += new System.EventHandler(this.HandleSwitchToDetailView);
			// 
			// tileView
			// 
			this.tileView.BackColor = System.Drawing.SystemColors.Control;
			this.tileView.Dock = System.Windows.Forms.DockStyle.Right;
			this.tileView.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.tileView.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.tileView.Image = ((System.Drawing.Image)(resources.GetObject("tileView.Image")));
			this.tileView.Location = new System.Drawing.Point(620, 3);
			this.tileView.Name = "tileView";
			this.tileView.Size = new System.Drawing.Size(25, 25);
			this.tileView.TabIndex = 9;
			this.tileView.TabStop = false;
			this.tileView.UseVisualStyleBackColor = false;
			this.tileView.Visible = false;
			this.tileView.Click += new System.EventHandler(this.HandleSwitchToTileView);
			// 
			// statusLabel
			// 
			this.statusLabel.BackColor = System.Drawing.Color.Transparent;
			this.statusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.statusLabel.Location = new System.Drawing.Point(58, 3);
			this.statusLabel.Margin = new System.Windows.Forms.Padding(6);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
			this.statusLabel.Size = new System.Drawing.Size(587, 25);
			this.statusLabel.TabIndex = 0;
			this.statusLabel.Text = "Updating file list...";
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// syncAll
			// 
			this.syncAll.BackColor = System.Drawing.SystemColors.Control;
			this.syncAll.Dock = System.Windows.Forms.DockStyle.Left;
			this.syncAll.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.syncAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.syncAll.Image = ((System.Drawing.Image)(resources.GetObject("syncAll.Image")));
			this.syncAll.Location = new System.Drawing.Point(33, 3);
			this.syncAll.Name = "syncAll";
			this.syncAll.Size = new System.Drawing.Size(25, 25);
			this.syncAll.TabIndex = 8;
			this.syncAll.TabStop = false;
			this.syncAll.UseVisualStyleBackColor = false;
			this.syncAll.Visible = false;
			this.syncAll.Click += new System.EventHandler(this.HandleSyncAll);
			// 
			// share
			// 
			this.share.BackColor = System.Drawing.SystemColors.Control;
			this.share.Dock = System.Windows.Forms.DockStyle.Left;
			this.share.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.share.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.share.Image = ((System.Drawing.Image)(resources.GetObject("share.Image")));
			this.share.Location = new System.Drawing.Point(8, 3);
			this.share.Name = "share";
			this.share.Size = new System.Drawing.Size(25, 25);
			this.share.TabIndex = 6;
			this.share.TabStop = false;
			this.share.UseVisualStyleBackColor = false;
			this.share.Visible = false;
			this.share.Click += new System.EventHandler(this.HandleShareFileInvoked);
			// 
			// configureButton
			// 
			this.configureButton.BackColor = System.Drawing.SystemColors.Control;
			this.configureButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.configureButton.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.configureButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.configureButton.Image = ((System.Drawing.Image)(resources.GetObject("configureButton.Image")));
			this.configureButton.Location = new System.Drawing.Point(645, 3);
			this.configureButton.Name = "configureButton";
			this.configureButton.Size = new System.Drawing.Size(25, 25);
			this.configureButton.TabIndex = 2;
			this.configureButton.TabStop = false;
			this.configureButton.UseVisualStyleBackColor = false;
			this.configureButton.Click += new System.EventHandler(this.HandleConfigureInvoked);
			// 
			// help
			// 
			this.help.BackColor = System.Drawing.SystemColors.Control;
			this.help.Dock = System.Windows.Forms.DockStyle.Right;
			this.help.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
			this.help.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.help.Image = ((System.Drawing.Image)(resources.GetObject("help.Image")));
			this.help.Location = new System.Drawing.Point(670, 3);
			this.help.Name = "help";
			this.help.Size = new System.Drawing.Size(25, 25);
			this.help.TabIndex = 7;
			this.help.TabStop = false;
			this.help.UseVisualStyleBackColor = false;
			this.help.Click += new System.EventHandler(this.HandleHelpClicked);
			// 
			// ManageSharesForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(703, 233);
			this.Controls.Add(this.sharedFilesView);
			this.Controls.Add(this.statusPanel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(229, 100);
			this.Name = "ManageSharesForm";
			this.Text = "ObroVo";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HandleFormClosed);
			this.Shown += new System.EventHandler(this.HandleFormShown);
			this.LocationChanged += new System.EventHandler(this.HandleMoved);
			this.SizeChanged += new System.EventHandler(this.HandleResized);
			this.VisibleChanged += new System.EventHandler(this.HandleFormVisibleChanged);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.HandleDragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.HandleDragEnter);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.HandleKeyUp);
			this.contextMenu.ResumeLayout(false);
			this.statusPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
