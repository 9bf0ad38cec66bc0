using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Forms
{
	#region Standalone class
	/// <summary> Comparer for two file-items. Sorts on the associated column, 
	/// ascending or descending, and 
	/// optionally ensures that directories are listed before files.
	/// </summary>
	
	public class FTPFileListSorter : IComparer
	{
		/// <summary> Get/set column on which to sort.
		/// </summary>
		/// <value>column to sort by
		/// </value>
		public FTPColumnHeader SortColumn
		{
			get
			{
				return column;
			}

			set
			{
				column = value;
			}
		}

		/// <summary> Get/set whether sort is ascending or descending.
		/// </summary>
		/// <value>ascending flag.
		/// </value>
		[DefaultValue(true)]
		public bool Ascending
		{
			get
			{
				return ascending;
			}

			set
			{
				ascending = value;
			}
		}


		/// <summary> Get/set if dirs precede files.
		/// </summary>
		/// <value>dirsFirst flag.
		/// </value>
		[DefaultValue(true)]
		public bool DirsPrecedeFiles
		{
			get
			{
				return dirsFirst;
			}

			set
			{
				dirsFirst = value;
			}
		}

		private bool ascending, dirsFirst;
		private FTPColumnHeader column;

		/// <summary> Create a new comparer. Initially sorts by the name column in
		/// ascending order with dirs before files.
		/// </summary>
		/// <param name="column">column on which to sort.
		/// </param>
		internal FTPFileListSorter(FTPColumnHeader column)
		{
            ascending = true;
            this.dirsFirst = true;
            this.column = column;
		}

		/// <summary> Implements comparator on two file-items.
		/// </summary>
		/// <param name="obj1">LVItem one.
		/// </param>
		/// <param name="obj2">LVItem two.
		/// </param>
		public  int Compare(object obj1, object obj2)
		{
			// Both objects must be FTPFileListItem; any other ListView item throws
			// InvalidCastException.
			return column.CompareFileItems((FTPFileListItem)obj1, (FTPFileListItem)obj2, ascending, dirsFirst);
		}
	}
	#endregion
}
