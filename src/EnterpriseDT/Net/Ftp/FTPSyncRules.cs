/*
 * Holds the options that steer a synchronization: direction, comparison switches, transfer and
 * delete policies, and a file-name filter. Setting FileNameFilter compiles the string into an
 * array of Regex objects, and setting IgnoreCase or FilterType later recompiles that array if it
 * exists, so the three can be set in any order. Filters and GetFilterPatterns both expose the
 * compiled array, which is null when no filter is set. Clone makes a shallow copy.
 */
using System;
using System.ComponentModel;

namespace EnterpriseDT.Net.Ftp
{
	public class FTPSyncRules : ICloneable
	{
		private TransferDirection direction = TransferDirection.UPLOAD;
		private bool ignoreCase = false;
		private bool ignoreFileSize = false;
		private bool ignoreDate = false;
		private bool transferAlways = false;
		private bool transferNewOnly = false;
		private bool transferMatchingOnly = false;
		private bool deleteIfSourceAbsent = false;
		private bool syncLocalDateAfterDownload = false;
		private FTPFilterType filterType = FTPFilterType.Wildcard;
		private bool filterOnServer = false;
		private bool includeFilesInFilter = true;
		private string fileNameFilter = null;
		/// <summary>
		/// Compiled from fileNameFilter, one Regex per comma- or semicolon-separated piece, and
		/// null whenever the filter is null or blank.
		/// </summary>
		private System.Text.RegularExpressions.Regex[] fileNameFilterRegex = null;
		private FileFilter fileFilter = null;
		private bool includeSubdirectories = true;
		private bool stopOnError = true;

		[DefaultValue(TransferDirection.UPLOAD), Description("Controls the direction of synchronization."), Category("Synchronization")]
		public TransferDirection Direction 
		{
			set { direction = value; }
			get { return direction; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("Determines whether or not case is ignored when matching file-names.")]
		public bool IgnoreCase 
		{
			set 
			{
				// The new value is passed to CreateFilters directly, because ignoreCase still
				// holds the old value until the next line.
				if (this.fileNameFilterRegex != null)
				{
					this.fileNameFilterRegex = CreateFilters(this.fileNameFilter, this.filterType, value);
				}
				ignoreCase = value; 
			}
			get { return ignoreCase; }
		}

		[DefaultValue(true), Category("Synchronization"), Description("Controls whether the filter is an inclusion-filter or an exclusion-filter.")]
		public bool IncludeFilesInFilter 
		{
			set { includeFilesInFilter = value; }
			get { return includeFilesInFilter; }
		}

		/// <summary>The compiled file-name filters (null if there is no filter).</summary>
		internal System.Text.RegularExpressions.Regex[] GetFilterPatterns() { return fileNameFilterRegex; }

		[DefaultValue(FTPFilterType.Wildcard), Category("Synchronization"), Description("Controls whether the FileNameFilter should be interpreted as a wildcard string or a regular expression.")]
		public FTPFilterType FilterType
		{
			set 
			{
				// Same recompile rule as IgnoreCase, using the incoming filter type.
				if (this.fileNameFilterRegex != null)
				{
					this.fileNameFilterRegex = CreateFilters(this.fileNameFilter, value, this.ignoreCase);
				}
				filterType = value; 
			}
			get { return this.filterType; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("Controls whether files are filtered on the client (the default) or on the server.  Requires server to support filtering.")]
		public bool FilterOnServer
		{
			set { this.filterOnServer = value; }
			get { return this.filterOnServer; }
		}

		[DefaultValue(null), Category("Synchronization"), Description("Comma-separated list of wildcard or regular expressions determining which files are synchronized.")]
		public string FileNameFilter 
		{
			set 
			{
				// Null, empty and whitespace-only strings clear the compiled filters. The raw
				// string is stored either way, so FileNameFilter returns exactly what was set.
				if (value != null && value.Trim() != "")
				{
					fileNameFilterRegex = CreateFilters(value, this.filterType, this.ignoreCase);
				}
				else
				{
					fileNameFilterRegex = null;
				}
				fileNameFilter = value; 
			}
			get { return fileNameFilter; }
		}

		[Browsable(false)]
		public FileFilter FilterCallback
		{
			set { fileFilter = value; }
			get { return fileFilter; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("Controls whether or not dates are taken into consideration when performing file comparisons.")]
		public bool IgnoreDate 
		{
			set { ignoreDate = value; }
			get { return ignoreDate; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("Causes files to be transferred regardless of date and size.")]
		public bool TransferAlways 
		{
			set { transferAlways = value; }
			get { return transferAlways; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("If TransferNewOnly is set then only files that do not exist on the target file-system will be considered.")]
		public bool TransferNewOnly 
		{
			set { transferNewOnly = value; }
			get { return transferNewOnly; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("If TransferMatchingOnly is set then only files that exist both on the source and target file-systems will be considered.")]
		public bool TransferMatchingOnly 
		{
			set { transferMatchingOnly = value; }
			get { return transferMatchingOnly; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("When set, this flag will advise that if a file exists on the target but not on the source then that file should be deleted.")]
		public bool DeleteIfSourceAbsent 
		{
			set { deleteIfSourceAbsent = value; }
			get { return deleteIfSourceAbsent; }
		}

		[DefaultValue(false), Category("Synchronization"), Description("Causes the local date to be set to that of the remote file after download.")]
		public bool SyncLocalDateAfterDownload 
		{
			set { syncLocalDateAfterDownload = value; }
			get { return syncLocalDateAfterDownload; }
		}

		[DefaultValue(true), Category("Synchronization"), Description("Causes files in subdirectories to be included")]
		public bool IncludeSubdirectories
		{
			set { this.includeSubdirectories = value; }
			get { return this.includeSubdirectories; }
		}

		[DefaultValue(true), Category("Synchronization"), Description("Causes synchronization to stop when errors occur.")]
		public bool StopOnError
		{
			set { this.stopOnError = value; }
			get { return this.stopOnError; }
		}

		/// <summary>
		/// The same array that GetFilterPatterns returns.
		/// </summary>
		internal System.Text.RegularExpressions.Regex[] Filters
		{
			get { return this.fileNameFilterRegex; }
		}

		/// <summary>
		/// Rules for a plain copy in one direction. TransferAlways is set, and the filter "*"
		/// compiles to "^.*$", which matches every name.
		/// </summary>
		internal static FTPSyncRules CreateForDirection(TransferDirection direction, bool includeSubdirectories)
		{
			FTPSyncRules rules = new FTPSyncRules();
			rules.Direction = direction;
			rules.TransferAlways = true;
			rules.FileNameFilter = "*";
			rules.IncludeSubdirectories = includeSubdirectories;
			return rules;
		}

		/// <summary>
		/// Builds an array of regex's from the wildcard/regex pattern string.
		/// </summary>
		private System.Text.RegularExpressions.Regex[] CreateFilters(string pattern, FTPFilterType filterType, bool ignoreCase)
		{
			// Pieces are not trimmed, so "*.txt, *.log" gives a second piece " *.log" that only
			// matches names with a leading space. An empty piece, as in "a;;b", compiles to "^$".
			string[] filters = pattern.Split(new char[]{';', ','});
			System.Text.RegularExpressions.Regex[] regexs = new System.Text.RegularExpressions.Regex[filters.Length];
			
			for (int i = 0; i < filters.Length; i ++)
			{
				string filter = filters[i];

				// A wildcard is anchored, so it matches whole names: "a?c" becomes "^a.c$".
				if (filterType != FTPFilterType.RegularExpression)
				{
					// Escape regex characters (other than the wildcards "*" and "?")
					string escChars = "\\+.{}[]^$()";
					// Backslash comes first in escChars, so the backslashes added for later
					// characters are not escaped again. For example, the wildcard "a.b*" becomes
					// a\.b* here and then ^a\.b.*$ below.
					foreach (char c in escChars)
					{
						filter = filter.Replace(c.ToString(), @"\" + c);
					}

					// Create a legal regex from wildcard characters
					filter = "^" + filter.Replace("*", ".*").Replace("?", ".") + "$";
				}

				// Regular-expression pieces are compiled as given, without added anchors, so
				// unless a pattern contains ^ and $ itself it can match part of a name.
				regexs[i] = new System.Text.RegularExpressions.Regex(
					filter, 
					ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
			}

			return regexs;
		}


		#region ICloneable Members

		/// <summary>
		/// MemberwiseClone copies fields only, so the clone shares the compiled Regex array and the
		/// FilterCallback delegate with the original. Setting a filter on either one replaces only
		/// that object's own reference.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}

		#endregion
	}
}
