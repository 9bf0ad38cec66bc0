using System;
using System.Windows.Forms;
using System.Drawing;

using EnterpriseDT.Util;
using EnterpriseDT.Net.Ftp;


namespace EnterpriseDT.Net.Ftp.Forms
{
	/// <summary>
	/// Specifies an item in the synchronization view.
	/// </summary>

	public class FTPSynchronizeViewItem : ListViewItem
	{			
		FTPFileSyncPair	syncPair;
		String			match;
		FTPSyncAction	action;
		String			datetimePattern = null;						
		
		FTPSynchronizeView.Messages	messages;
				
		// no public constructor
		internal FTPSynchronizeViewItem () 
		{
			// The constructor creates seven subitems after the name column (indexes 1 to 7), and
			// the Match, Action and SyncPair setters write into indexes 1 to 6 of them.
			Text = "";
			
			SubItems.Add ("");
			SubItems.Add ("");
			SubItems.Add ("");
			SubItems.Add ("");
			SubItems.Add ("");
			SubItems.Add ("");
			SubItems.Add ("");
		}
		
		internal string GetDateFormat ()
		{
			return datetimePattern;
		}
		
		internal void SetDateFormat (string format)
		{
			datetimePattern = format;
		}
		
		internal FTPSynchronizeView.Messages GetMessages ()
		{
			return messages;
		}
		
		internal void SetMessages (FTPSynchronizeView.Messages messages)
		{
			this.messages = messages;
		}
		
		/// <summary>
		/// Gets or set the text to show in the Match column.
		/// </summary>
		public string Match
		{
			get { return match; }
			
			set
			{
				match = value;
				
				// Subitem 1 is the Match column; the field and the shown text are kept in step
				// here.
				SubItems[1].Text = value;
			}									
		}
		
		/// <summary>
		/// Gets or set the action for this file.
		/// </summary>
		public FTPSyncAction Action
		{
			get { return action; }
			
			set
			{
				action = value;				
				
				// Without a Messages object the enum name is shown as the action text.
				if (messages != null)
					SubItems[2].Text = messages.GetActionText (value);
				else
					SubItems[2].Text = value.ToString ();
			}				
		}
				
		/// <summary>
		/// Gets or sets the file synchronization object associated with this item.
		/// </summary>
		/// <value>An <c>FTPFileSyncPair</c> object representing the local and remote
		/// files associated with this item.</value>
		public FTPFileSyncPair SyncPair
		{
			get { return syncPair;}
			
			set
			{
                syncPair = value;
                
				// SyncPair must not be null: its Name and files are read without a check.
				Text = syncPair.Name;
				
				// A side with no file gets blank date and size cells rather than a default value.
				SubItems[3].Text 
					= syncPair.LocalFile == null
						? "" : FormatDateTime (syncPair.LocalFile.LastModified);
						
				SubItems[4].Text 
					= syncPair.RemoteFile == null
						? "" : FormatDateTime (syncPair.RemoteFile.LastModified);
						
				SubItems[5].Text 
					= syncPair.LocalFile == null
						? "" : ByteSizeFormatter.Format (syncPair.LocalFile.Size);

				SubItems[6].Text 
					= syncPair.RemoteFile == null	
						? "" : ByteSizeFormatter.Format (syncPair.RemoteFile.Size);				
			}					
		}
		
		/// <summary>
		/// With no pattern set, the DateTime's default ToString format is used.
		/// </summary>
		string FormatDateTime (DateTime time)
		{
			if (datetimePattern == null)
				return time.ToString ();
			else
				return time.ToString (datetimePattern);
		}
	}
}
