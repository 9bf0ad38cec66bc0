using System.ComponentModel;
using System.Windows.Forms;

namespace EnterpriseDT.Net.Ftp.Forms
{
	/// <summary> ListView ColumnHeader for file date columns.
	/// </summary>
	public class FTPDateColumnHeader : FTPColumnHeader
	{
		private string format;

		/// <summary> Create a standard file column.
		/// </summary>
		/// <param name="view">ListView to represent
		/// </param>
		/// <param name="type">column format.
		/// </param>
		internal FTPDateColumnHeader(ListView view, ColumnType type):base(view, type)
		{
			// "g" is the general short date and short time pattern of the current culture.
			format = "g";
		}

		/// <summary> Get the format to use for the date in the list.</summary>
		/// <returns> the format.
		/// </returns>
		[DefaultValue("g")]
		public string Format
		{
			get
			{
				return(format);
			}

			// The format is read only when items are built or their date is set, so a change does
			// not reformat rows already shown.
			set
			{
				format = value;
			}
		}

	}
}
