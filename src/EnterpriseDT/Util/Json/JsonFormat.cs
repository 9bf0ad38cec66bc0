namespace EnterpriseDT.Util.Json
{
	/// <summary>
	/// Layout of the text <see cref="JsonSerializer.SerializeObject(object, JsonFormat)"/> writes.
	/// Without a format the text is compact: no line breaks and no spaces.
	/// </summary>
	public class JsonFormat
	{
		/// <summary>
		/// One member or element per line, indented by one tab per level, "name": value.
		/// </summary>
		public static readonly JsonFormat Pretty = new JsonFormat(1, true, true, false, true);

		private int indentSize;
		private bool indentWithTabs;
		private bool newLines;
		private bool spaceBeforeColon;
		private bool spaceAfterColon;

		/// <param name="indentSize">Number of spaces (or tabs) per nesting level.</param>
		/// <param name="indentWithTabs">Indent with tabs instead of spaces.</param>
		/// <param name="newLines">Put each member and element on its own line.</param>
		/// <param name="spaceBeforeColon">Write a space between a member name and the colon.</param>
		/// <param name="spaceAfterColon">Write a space between the colon and the value.</param>
		public JsonFormat(int indentSize, bool indentWithTabs, bool newLines, bool spaceBeforeColon, bool spaceAfterColon)
		{
			this.indentSize = indentSize;
			this.indentWithTabs = indentWithTabs;
			this.newLines = newLines;
			this.spaceBeforeColon = spaceBeforeColon;
			this.spaceAfterColon = spaceAfterColon;
		}

		public int IndentSize
		{
			get { return indentSize; }
		}

		public bool IndentWithTabs
		{
			get { return indentWithTabs; }
		}

		public bool NewLines
		{
			get { return newLines; }
		}

		public bool SpaceBeforeColon
		{
			get { return spaceBeforeColon; }
		}

		public bool SpaceAfterColon
		{
			get { return spaceAfterColon; }
		}
	}
}
