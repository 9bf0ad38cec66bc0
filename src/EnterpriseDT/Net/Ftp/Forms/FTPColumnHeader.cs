using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace EnterpriseDT.Net.Ftp.Forms
{
	#region Standalone class
	/// <summary> ListView ColumnHeader for file columns. Provides methods to compare 
	/// file times etc for sorting.
	/// </summary>
	public class FTPColumnHeader : ColumnHeader
	{
		/// <summary> Enumeration of column types.</summary>
		public enum ColumnType
		{
			/// <summary> Name. </summary>
			Name, 
			/// <summary> File size </summary>
			Size, 
			/// <summary> Modified date </summary>
			Date
		}

		private ListView list;
		private ColumnType ct;

		/// <summary> Create a standard file column.
		/// </summary>
		/// <param name="view">ListView to represent.
		/// </param>
		/// <param name="type">column format.
		/// </param>
		internal FTPColumnHeader(ListView view, ColumnType type)
		{
			this.list = view;
			this.ct = type;
		}

		/// <summary> Is the column visible?
		/// </summary>
		[DefaultValue(true)]
		public bool Visible
		{
			get
			{
				// Visibility means membership in the ListView's column collection; hiding removes
				// the header rather than sizing it to zero.
				return(list.Columns.Contains(this));
			}

			set
			{
				if (value != Visible)
				{
					// Remove and Add only run on a real change, so the header is never added
					// twice.
					if (Visible)
					{
						list.Columns.Remove(this);
					}
					else
					{
						list.Columns.Add(this);
					}
				}
			}
		}

		/// <summary> Get column type.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public ColumnType Type
		{
			get
			{
				return(ct);
			}

			set
			{
				ct = value;
			}
		}


		/// <summary> Get the display index of this column (Should be used instead of Index, to
		/// correctly handle invisible columns).
		/// </summary>
		public new int DisplayIndex
		{
			get
			{
				return base.DisplayIndex;
			}

			set
			{
				if(Visible)
				{
					// Clamped to the last valid position, e.g. 7 with 3 columns becomes 2; ignored
					// while hidden because a removed header has no position.
					base.DisplayIndex = Math.Min(value, list.Columns.Count - 1);
				}
			}
		}

		/// <summary> Test whether two file-items are ordered.
		/// 
		/// </summary>
		/// <param name="file1">file item.
		/// </param>
		/// <param name="file2">file item.
		/// </param>
		/// <param name="ascending">if false, we must reverse the comparison.
		/// </param>
		/// <param name="dirsPrecedeFiles">Directories should be sorted before files regardless
		/// of what column we sort by?
		/// </param>
		public int CompareFileItems(FTPFileListItem file1, FTPFileListItem file2, bool ascending, bool dirsPrecedeFiles)
		{
			int res;
			switch (ct)
			{
				
				case ColumnType.Name: 
					// Only the Name column puts folders first; Date and Size sort folders and
					// files together.
					if (file1.FileInfo.Dir == file2.FileInfo.Dir)
					{
						// String.Compare follows the current culture, so name order can differ
						// between machines.
						if (ascending)
							res = String.Compare(file1.FileInfo.Name, file2.FileInfo.Name);
						else
							res = - 1 * String.Compare(file1.FileInfo.Name, file2.FileInfo.Name);
					}
					else
					{
						// With dirsPrecedeFiles, folders come before files whatever the direction;
						// without it, folders come after files, again in both directions.
						if (dirsPrecedeFiles)
						{
							if (file1.FileInfo.Dir)
								res = - 1;
							else
								res = 1;
						}
						else
							if (file1.FileInfo.Dir)
							res = (ascending?1:- 1);
						else
							res = (ascending?- 1:1);
					}
					break;
				
				case ColumnType.Date: 
					if (ascending)
						res = file1.FileInfo.LastModified.CompareTo(file2.FileInfo.LastModified);
					else
						res = file2.FileInfo.LastModified.CompareTo(file1.FileInfo.LastModified);
					break;
				
				case ColumnType.Size: 
					long f1 = file1.FileInfo.Size;
					long f2 = file2.FileInfo.Size;
					if (ascending)
					{
						// Explicit comparisons avoid subtracting two longs and casting to int,
						// which could overflow.
						if (f1 < f2)								res = - 1;
						else if (f1 > f2)								res = 1;
						else								res = 0;
					}
					else
					{
						if (f1 < f2)								res = 1;
						else if (f1 > f2)								res = - 1;
						else								res = 0;
					}
					break;
				
				default: 
					res = 0;
					break;
				
			}
			return res;
		}

		/// <summary> Convert to a string.</summary>
		public override string ToString()
		{
			return(Text);
		}
	}
	#endregion
}
