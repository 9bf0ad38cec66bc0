/*
 * Event data for a click on a synchronization view item: mouse position, button, click count and
 * the clicked item.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace EnterpriseDT.Net.Ftp.Forms
{
	public class FTPSyncItemClickEventArgs : EventArgs
	{		
		Point					pos;
		MouseButtons			buttons;
		int						clicks;
		FTPSynchronizeViewItem 	item;
				
		/// <summary>
		/// The constructor is internal, so only this assembly creates these; every value is
		/// read-only afterwards.
		/// </summary>
		internal FTPSyncItemClickEventArgs (Point mousePos, MouseButtons button, int clicks, FTPSynchronizeViewItem item) 
		{
			this.pos = mousePos;
			this.buttons = button;
			this.clicks = clicks;
			this.item = item;
		}
		
		public Point MousePosition
		{
			get { return pos; }
		}
		
		public MouseButtons Button
		{
			get { return buttons; }
		}
		
		public int Clicks
		{
			get { return clicks; }
		}
		
		public FTPSynchronizeViewItem Item
		{
			get { return item; }
		}
	}
}
