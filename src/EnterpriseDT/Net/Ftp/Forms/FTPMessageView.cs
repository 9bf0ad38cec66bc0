/*
 * Shows FTP connection traffic as lines in a list box, with a right-click menu to clear, copy,
 * select and freeze. Subclasses feed text through PrintMessage. It drops text while frozen, moves
 * to the GUI thread if needed, adds each non-empty line, trims the oldest lines past MaxMessages
 * and scrolls to the end. Freezing follows the selection, so selecting lines stops new output
 * while the user reads them. FTPCommandView subscribes to a connection's command and reply events
 * and prints each one with a prefix, optionally shortening long lines.
 */
namespace EnterpriseDT.Net.Ftp.Forms{using System;using System.Collections.Specialized;using System.ComponentModel;using System.Diagnostics;
using System.Drawing;using System.Globalization;using System.Text;using System.Windows.Forms;using EnterpriseDT.Util;[DefaultProperty("Connection")][Obsolete("This component is no longer supported.")]public abstract class FTPMessageView:FTPControl{private ListBox messageListBox;private System.ComponentModel.Container components;private Label warningLabel;private int maxMessages;private bool autoScroll;private ContextMenu contextMenu;private MenuItem menuItemClear;private MenuItem menuItemCopy;private MenuItem menuItemFreeze;private MenuItem menuItemSelectAll;private MenuItem menuItemClearSelection;private TextBox clipboardTextBox;private PrintMessageCallback printHandler;private bool allowContextMenu;private bool clearOnReconnect;private bool ignoreFreezeChanged;
/// <summary>
/// Defaults match the DefaultValue attributes: 2000 lines kept, auto-scroll and context menu on,
/// and clearing on each new connection. printHandler is built once so cross-thread calls in
/// PrintMessage reuse it.
/// </summary>
public FTPMessageView(){InitializeComponent();maxMessages=2000;autoScroll=true;allowContextMenu=true;clearOnReconnect=true;printHandler=new PrintMessageCallback(this.PrintMessage);}[Category("Behavior")][Description("Allow context menu on right-click.")][DefaultValue(true)]public bool AllowContextMenu{get{return allowContextMenu;}set{allowContextMenu=value;}}[Description("The FTP connection whose messages should be displayed.")][Category("Behavior")][RefreshProperties(RefreshProperties.All)]public override ExFTPConnection Connection{get{return base.Connection;}set{if(Connection==value){return;}
// At run time the Connecting handler moves from the old connection to the new one, so only the
// current connection can clear the view; in design mode no handler is attached.
if(!this.DesignMode){if(Connection!=null){Connection.Connecting-=new FTPConnectionEventHandler(Connection_Connecting);}
if(value!=null){value.Connecting+=new FTPConnectionEventHandler(Connection_Connecting);value.ParentControl=this;}}
// In the designer, the red warning label is shown whenever no connection is set.
base.Connection=value;if(this.DesignMode){warningLabel.Visible=(Connection==null);warningLabel.BringToFront();}}}[Category("Behavior")][Description("Controls whether or not messages are cleared when an FTP connection is opened.")][DefaultValue(true)]public bool ClearOnReconnect {get{return clearOnReconnect;}set{clearOnReconnect=value;}}
/// <summary>
/// Values below 1 are raised to 1, so at least the newest line is kept.
/// </summary>
[Category("Behavior")][Description("Maximum number of messages what will be displayed.")][DefaultValue(2000)]public int MaxMessages{get{return maxMessages;}set{maxMessages=Math.Max(1,value);}}
/// <summary>
/// Turning auto-scroll on jumps to the last line at once, under the same conditions as ScrollToEnd.
/// </summary>
[Category("Behavior")][Description("Determines whether or not the control will keep the latest line visible.")][DefaultValue(true)]public override bool AutoScroll{get{return autoScroll;}set{autoScroll=value;ScrollToEnd();}}
/// <summary>
/// Returns a new collection filled from the list, so changing it does not alter the view.
/// </summary>
[Browsable(false)][Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public StringCollection Messages{get{StringCollection list=new StringCollection();foreach(string line in messageListBox.Items){list.Add(line);}
return list;}}
[Browsable(false)][Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public StringCollection SelectedMessages{get{StringCollection list=new StringCollection();foreach(string line in messageListBox.SelectedItems){list.Add(line);}
return list;}}
[Browsable(false)][Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public ListBox.SelectedIndexCollection SelectedIndices{get{return messageListBox.SelectedIndices;}}
[Browsable(false)][Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public int SelectedIndex{get{return messageListBox.SelectedIndex;}set{messageListBox.SelectedIndex=value;}}
[Browsable(false)][Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public string SelectedMessage{get{return(string)messageListBox.SelectedItem;}set{messageListBox.SelectedItem=value;}}
[DefaultValue(false)][Description("")][Category("")]public bool HorizontalScrollbar{get{return messageListBox.HorizontalScrollbar;}set{messageListBox.HorizontalScrollbar=value;}}
[Description("")][DefaultValue(13)][RefreshProperties(RefreshProperties.Repaint)][Category("")]public virtual int ItemHeight{get{return messageListBox.ItemHeight;}set{messageListBox.ItemHeight=value;}}
[Description("")][DefaultValue(SelectionMode.MultiExtended)][Category("")]public virtual SelectionMode SelectionMode{get{return messageListBox.SelectionMode;}set{messageListBox.SelectionMode=value;}}
[Browsable(false)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][EditorBrowsable(EditorBrowsableState.Advanced)][Bindable(false)]public override string Text{get{return SelectedMessage??"";}set{SelectedMessage=value;}}
[Description("")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]public int TopIndex{get{return messageListBox.TopIndex;}set{messageListBox.TopIndex=value;}}
[Category("Components")][Description("Context menu shown on right-click.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
public ContextMenu Menu
{get{return contextMenu;}}
[Category("Components")][Description("Menu-item representing clear.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public MenuItem MenuItemUpload{get{return menuItemClear;}}[Category("Components")][Description("Menu-item representing copy.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public MenuItem MenuItemDownload{get{return menuItemCopy;}}[Category("Components")][Description("Menu-item representing 'freeze'.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public MenuItem MenuItemFreeze{get{return menuItemFreeze;}}[Category("Components")][Description("Menu-item representing 'select all'.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public MenuItem MenuItemSelectAll{get{return menuItemSelectAll;}}[Category("Components")][Description("Menu-item representing 'clear selection'.")][DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public MenuItem MenuItemClearSelection{get{return menuItemClearSelection;}}

/// <summary>
/// Assigning null runs the Connection setter, which detaches this view's handlers from the
/// connection (in FTPCommandView, the command and reply handlers too).
/// </summary>
protected override void Dispose(bool disposing){if(disposing){if(components!=null){components.Dispose();}
if(Connection!=null){Connection=null;}}
// Connection_Connecting clears the list when ClearOnReconnect is set, using BeginInvoke if the
// event arrives off the GUI thread. In design mode, Load links the first ExFTPConnection found in
// the container when none is set. A right-click shows the menu if AllowContextMenu is set, with
// Copy and Clear enabled only when lines exist; any other mouse-up syncs the freeze item with the
// selection. Clicking Freeze toggles it unless ignoreFreezeChanged is set.
base.Dispose(disposing);}private void InitializeComponent(){messageListBox=new System.Windows.Forms.ListBox();warningLabel=new System.Windows.Forms.Label();contextMenu=new System.Windows.Forms.ContextMenu();menuItemClear=new System.Windows.Forms.MenuItem();menuItemCopy=new System.Windows.Forms.MenuItem();menuItemFreeze=new System.Windows.Forms.MenuItem();menuItemSelectAll=new System.Windows.Forms.MenuItem();menuItemClearSelection=new System.Windows.Forms.MenuItem();clipboardTextBox=new System.Windows.Forms.TextBox();SuspendLayout();messageListBox.Dock=System.Windows.Forms.DockStyle.Fill;messageListBox.Font=new System.Drawing.Font("Courier New",8.25F);messageListBox.HorizontalScrollbar=true;messageListBox.IntegralHeight=false;messageListBox.ItemHeight=14;messageListBox.Location=new System.Drawing.Point(0,0);messageListBox.Name="messageListBox";messageListBox.ScrollAlwaysVisible=true;messageListBox.SelectionMode=System.Windows.Forms.SelectionMode.MultiExtended;messageListBox.Size=new System.Drawing.Size(328,96);messageListBox.TabIndex=7;messageListBox.MouseUp+=new System.Windows.Forms.MouseEventHandler(messageListBox_MouseUp);warningLabel.BorderStyle=System.Windows.Forms.BorderStyle.FixedSingle;warningLabel.Dock=System.Windows.Forms.DockStyle.Top;warningLabel.ForeColor=System.Drawing.Color.Red;warningLabel.Location=new System.Drawing.Point(0,0);warningLabel.Name="warningLabel";warningLabel.Size=new System.Drawing.Size(328,16);warningLabel.TabIndex=8;warningLabel.Text="FTP Connection property not set";warningLabel.TextAlign=System.Drawing.ContentAlignment.MiddleCenter;warningLabel.Visible=false;
contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {menuItemClear,menuItemCopy,menuItemSelectAll,menuItemClearSelection,menuItemFreeze});menuItemClear.Index=0;menuItemClear.Text="C&lear";menuItemClear.Click+=new System.EventHandler(menuItemClear_Click);menuItemCopy.Index=1;menuItemCopy.Text="&Copy";menuItemCopy.Click+=new System.EventHandler(menuItemCopy_Click);menuItemFreeze.Index=2;menuItemFreeze.Text="&Freeze";menuItemFreeze.Click+=new System.EventHandler(menuItemFreeze_Click);menuItemSelectAll.Index=3;menuItemSelectAll.Text="Select &All";menuItemSelectAll.Click+=new System.EventHandler(menuItemSelectAll_Click);menuItemClearSelection.Index=4;menuItemClearSelection.Text="Clear &Selection";menuItemClearSelection.Click+=new System.EventHandler(menuItemClearSelection_Click);clipboardTextBox.Location=new System.Drawing.Point(112,40);clipboardTextBox.Multiline=true;clipboardTextBox.Name="clipboardTextBox";clipboardTextBox.TabIndex=9;clipboardTextBox.Text="";Controls.Add(warningLabel);Controls.Add(messageListBox);Controls.Add(clipboardTextBox);Name="FTPMessageView";Size=new System.Drawing.Size(328,96);VisibleChanged+=new System.EventHandler(FTPMessageView_VisibleChanged);Load+=new System.EventHandler(FTPMessageView_Load);ResumeLayout(false);}private void Connection_Connecting(object sender,FTPConnectionEventArgs e){if(clearOnReconnect){if(e.IsGuiThread){Clear();}else{BeginInvoke(new MethodInvoker(this.Clear));}}}private void FTPMessageView_Load(object sender,EventArgs e){if(this.DesignMode){warningLabel.Visible=(Connection==null);if(Container!=null&&Connection==null){foreach(object component in Container.Components){if(component is ExFTPConnection){Connection=(ExFTPConnection)component;break;}}}}}private void FTPMessageView_VisibleChanged(object sender,EventArgs e){if(Visible){ScrollToEnd();}}private void menuItemClear_Click(object sender,System.EventArgs e){Clear();}private void menuItemCopy_Click(object sender,System.EventArgs e){Copy();}private void menuItemFreeze_Click(object sender,System.EventArgs e){if(!ignoreFreezeChanged){menuItemFreeze.Checked=!menuItemFreeze.Checked;}}private void menuItemSelectAll_Click(object sender,System.EventArgs e){SelectAll();}private void menuItemClearSelection_Click(object sender,System.EventArgs e){ClearSelection();}private void messageListBox_MouseUp(
object sender,System.Windows.Forms.MouseEventArgs e)
{if(e.Button==MouseButtons.Right&&AllowContextMenu){menuItemCopy.Enabled=menuItemClear.Enabled=(messageListBox.Items.Count>0);contextMenu.Show(messageListBox,new Point(e.X,e.Y));}
else
{UpdateFreezeMenuItem();}}public void Clear()
{messageListBox.Items.Clear();}
public void Copy(){StringBuilder sb=new StringBuilder();
// Uses the selected lines, or every line when none is selected; for example, selected lines "a"
// and "b" give "a\r\nb\r\n".
System.Collections.ICollection col = messageListBox.SelectedItems.Count > 0 ? (System.Collections.ICollection)messageListBox.SelectedItems : messageListBox.Items;
foreach(string line in col){sb.Append(line).Append("\r\n");}
// The text reaches the clipboard through the helper text box, whose contents are replaced,
// selected in full and copied.
clipboardTextBox.Text = sb.ToString();clipboardTextBox.SelectAll();clipboardTextBox.Copy();
}
/// <summary>
/// Each selection call ends by syncing the freeze item, so selecting any line freezes output and
/// clearing the selection unfreezes it.
/// </summary>
public void SetSelection(int index,bool select){messageListBox.SetSelected(index,select);UpdateFreezeMenuItem();}public void SelectAll(){for(int i=0;i<messageListBox.Items.Count;i++){messageListBox.SetSelected(i,true);}
UpdateFreezeMenuItem();}public void ClearSelection(){for(int i=0;i<messageListBox.Items.Count;i++){messageListBox.SetSelected(i,false);}
// Freeze and Unfreeze set the freeze item directly while ignoreFreezeChanged is raised; the click
// handler checks that flag before toggling. A later mouse-up or selection call resets the item
// from the selection.
UpdateFreezeMenuItem();}public void Freeze()
{try{ignoreFreezeChanged=true;menuItemFreeze.Checked=true;}finally{ignoreFreezeChanged=false;}}public void Unfreeze()
{try{ignoreFreezeChanged=true;menuItemFreeze.Checked=false;}finally{ignoreFreezeChanged=false;}}protected void PrintMessage(string message){if(menuItemFreeze.Checked){return;}
// Off the GUI thread, the message is posted with BeginInvoke using the cached delegate, so the
// caller does not wait for the list to update.
if(InvokeRequired)
{BeginInvoke(printHandler,new object[]{message});}
else
{PrintMessageOnGuiThread(message);}}private void PrintMessageOnGuiThread(string message){message=message.Replace("\r","");foreach(string line in message.Split('\n'))
{if(line.Length>0)
{messageListBox.Items.Add(line);}}
// Removes lines from the top until the count fits; with MaxMessages 2000 and 2003 lines, the three
// oldest are removed.
while(messageListBox.Items.Count>maxMessages)
{messageListBox.Items.RemoveAt(0);}
// ScrollToEnd moves only when auto-scroll is on, nothing is selected and lines exist, so a
// selection holds the view still. UpdateFreezeMenuItem checks the freeze item exactly when some
// line is selected.
ScrollToEnd();}private void ScrollToEnd(){if(autoScroll&&SelectedIndices.Count==0&&messageListBox.Items.Count>0){messageListBox.TopIndex=messageListBox.Items.Count-1;}}private void UpdateFreezeMenuItem(){try{ignoreFreezeChanged=true;menuItemFreeze.Checked=SelectedIndices.Count>0;}finally{ignoreFreezeChanged=false;}}private delegate void PrintMessageCallback(string message);public override void LinkComponent(IFTPComponent component){if(component is ExFTPConnection){Connection=(ExFTPConnection)component;}}}[Obsolete("This component is no longer supported.")][DefaultProperty("Connection")]public class FTPCommandView:FTPMessageView{private System.ComponentModel.Container components;private string commandPrefix;private string replyPrefix;private int maxLineLength;
/// <summary>
/// maxLineLength -1 turns trimming off, as does any value of 0 or less in TrimLongLines.
/// </summary>
public FTPCommandView(){InitializeComponent();commandPrefix="Command: ";replyPrefix="Reply: ";maxLineLength=-1;}[Description("Currently select connection.")][RefreshProperties(RefreshProperties.All)][Category("Behavior")]public override ExFTPConnection Connection{get{return base.Connection;}set{if(Connection==value){return;}
// At run time, the command and reply handlers move from the old connection to the new one; the
// base setter then moves the Connecting handler.
if(!this.DesignMode){if(Connection!=null){base.Connection.CommandSent-=new FTPMessageHandler(Connection_CommandSent);base.Connection.ReplyReceived-=new FTPMessageHandler(Connection_ReplyReceived);}
if(value!=null){value.CommandSent+=new FTPMessageHandler(Connection_CommandSent);value.ReplyReceived+=new FTPMessageHandler(Connection_ReplyReceived);}}
base.Connection=value;}}[Category("Behavior")][Description("String that precedes command messages.")][DefaultValue("Command: ")]public string CommandPrefix {get{return commandPrefix;}set{commandPrefix=value;}}
[Category("Behavior")][DefaultValue("Reply: ")][Description("String that precedes reply messages.")]public string ReplyPrefix {get{return replyPrefix;}set{replyPrefix=value;}}
[Category("Behavior")][Description("Maximum length of lines (-1 means no maximum).")][DefaultValue(-1)]public int MaxLineLength {get{return maxLineLength;}set{maxLineLength=value;}}
protected override void Dispose(bool disposing){if(disposing&&components!=null){components.Dispose();}
// Each command or reply is trimmed, then prefixed, then sent to PrintMessage, so it follows
// freezing and MaxMessages.
base.Dispose(disposing);}private void InitializeComponent(){SuspendLayout();Name="FTPCommandView";ResumeLayout(false);}private void Connection_CommandSent(object sender,FTPMessageEventArgs e){PrintMessage(commandPrefix+TrimLongLines(e.Message));}private void Connection_ReplyReceived(object sender,FTPMessageEventArgs e){PrintMessage(replyPrefix+TrimLongLines(e.Message));}private string TrimLongLines(string message){if(maxLineLength<=0){return message;}
StringBuilder trimmedMsg=new StringBuilder();int count=0;
// Keeps at most maxLineLength characters per line and always keeps the newline, after which the
// count restarts; a limit of 3 turns "abcdef\nxy" into "abc\nxy".
foreach (char ch in message) 
{if(count<maxLineLength||ch=='\n'){trimmedMsg.Append(ch);count++;}
if(ch=='\n'){count=0;}}
return trimmedMsg.ToString();}}}
