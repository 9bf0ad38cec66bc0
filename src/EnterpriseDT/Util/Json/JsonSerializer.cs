/*
 * A hand-written JSON reader and writer. Parsing walks the text with one index passed by ref.
 * ParseValue dispatches on the first non-space character to the object, array, string, word or
 * number parser, and each leaves the index just past what it consumed. Every parse failure becomes
 * a SerializationException that names the zero-based position. Writing recurses through
 * SerializeValue into one StringBuilder, with StartItem, EndItems and NewLine adding commas and
 * optional layout. A false result from any nested value makes the whole call return null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace EnterpriseDT.Util.Json
{
	/// <summary>
	/// Converts between JSON text and objects. Parsed objects become <see cref="JsonObject"/>,
	/// arrays <see cref="JsonArray"/>, integers long, other numbers double.
	/// </summary>
	public static class JsonSerializer
	{
		/// <summary>
		/// Parses the first JSON value of the text; anything after it is ignored.
		/// </summary>
		/// <exception cref="SerializationException">The text is not JSON.</exception>
		public static object DeserializeObject(string json)
		{
			// Not strict: for example "1 2" returns 1L, and the trailing "2" is never read.
			return DeserializeObject(json, false);
		}

		/// <summary>
		/// Parses a JSON value. When strict, only white space may follow the value.
		/// </summary>
		/// <exception cref="SerializationException">The text is not JSON.</exception>
		public static object DeserializeObject(string json, bool strict)
		{
			if (json == null)
			{
				throw new ArgumentNullException("json");
			}
			int index = 0;
			object value = ParseValue(json, ref index);
			if (strict)
			{
				SkipWhiteSpace(json, ref index);
				// For "1 2" in strict mode, the number ends at index 1. Skipping white space moves
				// to 2, which is below the length of 3, so the error names position 2.
				if (index < json.Length)
				{
					throw Error("Unexpected text after value", index);
				}
			}
			return value;
		}

		/// <summary>
		/// Writes the value as compact JSON; null if it holds a type JSON can't express.
		/// </summary>
		public static string SerializeObject(object obj)
		{
			return SerializeObject(obj, null);
		}

		/// <summary>
		/// Writes the value laid out as the format says; null if it holds a type JSON can't
		/// express. Size and Point are written as {Width,Height} and {X,Y}.
		/// </summary>
		public static string SerializeObject(object obj, JsonFormat format)
		{
			StringBuilder builder = new StringBuilder();
			// The builder is discarded when any value fails, so callers get null rather than
			// partial JSON.
			return SerializeValue(obj, format, 0, builder) ? builder.ToString() : null;
		}

		#region Writing

		private static bool SerializeValue(object value, JsonFormat format, int level, StringBuilder builder)
		{
			if (value == null)
			{
				builder.Append("null");
			}
			else if (value is string || value is char || value is Enum)
			{
				// Checked before IEnumerable because a string is itself enumerable. An enum writes
				// its name through ToString, so a flags value with two bits set comes out as "A,
				// B".
				SerializeString(value.ToString(), builder);
			}
			else if (value is bool)
			{
				builder.Append((bool)value ? "true" : "false");
			}
			else if (value is double || value is float)
			{
				double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				// JSON has no NaN or infinity, so both become null. The "R" round-trip format
				// keeps enough digits to read the same double back.
				builder.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
			}
			else if (value is sbyte || value is byte || value is short || value is ushort || value is int
				|| value is uint || value is long || value is ulong || value is decimal)
			{
				// InvariantCulture keeps the '.' decimal point and leaves out group separators
				// whatever the user's locale.
				builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			else if (value is Size)
			{
				Size size = (Size)value;
				// Rewritten as a two-member object and written at the same level, so it gets the
				// normal object layout. Point below works the same way.
				return SerializeValue(new JsonObject { { "Width", size.Width }, { "Height", size.Height } }, format, level, builder);
			}
			else if (value is Point)
			{
				Point point = (Point)value;
				return SerializeValue(new JsonObject { { "X", point.X }, { "Y", point.Y } }, format, level, builder);
			}
			else if (value is IDictionary<string, object>)
			{
				// Only IDictionary<string, object>, such as JsonObject, is written as an object.
				// Other dictionary types fall through to the IEnumerable branch.
				builder.Append('{');
				bool first = true;
				foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)value)
				{
					StartItem(format, level + 1, ref first, builder);
					SerializeString(pair.Key, builder);
					if (format != null && format.SpaceBeforeColon) builder.Append(' ');
					builder.Append(':');
					if (format != null && format.SpaceAfterColon) builder.Append(' ');
					// Stops at the first member that cannot be written. SerializeObject then drops
					// the partial text.
					if (!SerializeValue(pair.Value, format, level + 1, builder)) return false;
				}
				// Passes level rather than level + 1, so the closing brace lines up with its
				// opening line. An empty object gets no newline and stays "{}".
				EndItems(format, level, first, builder);
				builder.Append('}');
			}
			else if (value is IEnumerable)
			{
				builder.Append('[');
				bool first = true;
				foreach (object element in (IEnumerable)value)
				{
					StartItem(format, level + 1, ref first, builder);
					// Array elements stop on failure the same way object members do.
					if (!SerializeValue(element, format, level + 1, builder)) return false;
				}
				EndItems(format, level, first, builder);
				builder.Append(']');
			}
			else
			{
				return false;
			}
			return true;
		}

		private static void StartItem(JsonFormat format, int level, ref bool first, StringBuilder builder)
		{
			// A comma comes before every item except the first. The item then starts on its own
			// line when layout is on.
			if (!first) builder.Append(',');
			first = false;
			NewLine(format, level, builder);
		}

		private static void EndItems(JsonFormat format, int level, bool empty, StringBuilder builder)
		{
			// With NewLines on and IndentSize 2, {"a":1} becomes '{', a newline, two spaces and
			// "a":1, then a newline and '}'.
			if (!empty) NewLine(format, level, builder);
		}

		private static void NewLine(JsonFormat format, int level, StringBuilder builder)
		{
			if (format == null || !format.NewLines) return;
			builder.Append(Environment.NewLine);
			// The indent is level × IndentSize copies of one character, so with tabs each level
			// adds IndentSize tabs.
			builder.Append(format.IndentWithTabs ? '\t' : ' ', level * format.IndentSize);
		}

		private static void SerializeString(string text, StringBuilder builder)
		{
			builder.Append('"');
			foreach (char c in text)
			{
				switch (c)
				{
					case '"': builder.Append("\\\""); break;
					case '\\': builder.Append("\\\\"); break;
					case '\b': builder.Append("\\b"); break;
					case '\f': builder.Append("\\f"); break;
					case '\n': builder.Append("\\n"); break;
					case '\r': builder.Append("\\r"); break;
					case '\t': builder.Append("\\t"); break;
					default:
						if (c < ' ')
							builder.Append("\\u").Append(((int)c).ToString("x4"));
						else
							builder.Append(c);
						break;
				}
			}
			builder.Append('"');
		}

		#endregion

		#region Parsing

		private static object ParseValue(string json, ref int index)
		{
			// Empty or all-white-space text fails here, with the index at the end of the text.
			SkipWhiteSpace(json, ref index);
			if (index >= json.Length)
			{
				throw Error("Unexpected end of text", index);
			}
			char c = json[index];
			switch (c)
			{
				case '{': return ParseObject(json, ref index);
				case '[': return ParseArray(json, ref index);
				case '"': return ParseString(json, ref index);
				case 't': return ParseWord(json, ref index, "true", true);
				case 'f': return ParseWord(json, ref index, "false", false);
				case 'n': return ParseWord(json, ref index, "null", null);
			}
			// Only '-' or a digit starts a number, so "+1" or ".5" fails as an unexpected
			// character.
			if (c == '-' || (c >= '0' && c <= '9'))
			{
				return ParseNumber(json, ref index);
			}
			throw Error("Unexpected character '" + c + "'", index);
		}

		private static JsonObject ParseObject(string json, ref int index)
		{
			JsonObject obj = new JsonObject();
			// Steps past the '{' that ParseValue has already seen.
			index++;
			SkipWhiteSpace(json, ref index);
			if (index < json.Length && json[index] == '}')
			{
				index++;
				return obj;
			}
			while (true)
			{
				SkipWhiteSpace(json, ref index);
				// This check also runs after every comma, so a trailing comma such as {"a":1,}
				// fails with "Expected member name".
				if (index >= json.Length || json[index] != '"')
				{
					throw Error("Expected member name", index);
				}
				string name = ParseString(json, ref index);
				Expect(json, ref index, ':');
				obj[name] = ParseValue(json, ref index);
				// Expect consumes the separator. Anything else, including the end of the text,
				// throws "Expected ',}'".
				if (Expect(json, ref index, ',', '}') == '}')
				{
					return obj;
				}
			}
		}

		private static JsonArray ParseArray(string json, ref int index)
		{
			JsonArray array = new JsonArray();
			index++;
			SkipWhiteSpace(json, ref index);
			if (index < json.Length && json[index] == ']')
			{
				index++;
				return array;
			}
			while (true)
			{
				// A trailing comma such as [1,] reaches ParseValue at ']' and fails as an
				// unexpected character.
				array.Add(ParseValue(json, ref index));
				if (Expect(json, ref index, ',', ']') == ']')
				{
					return array;
				}
			}
		}

		private static string ParseString(string json, ref int index)
		{
			StringBuilder builder = new StringBuilder();
			// start keeps the opening quote's position for the unterminated-string error, and the
			// ++ steps past that quote.
			int start = index++;
			while (index < json.Length)
			{
				char c = json[index++];
				if (c == '"')
				{
					return builder.ToString();
				}
				if (c != '\\')
				{
					// Raw characters, including control characters, are copied as they are.
					builder.Append(c);
					continue;
				}
				if (index >= json.Length)
				{
					// A backslash as the last character leaves the loop and reports an
					// unterminated string.
					break;
				}
				c = json[index++];
				switch (c)
				{
					case '"': case '\\': case '/': builder.Append(c); break;
					case 'b': builder.Append('\b'); break;
					case 'f': builder.Append('\f'); break;
					case 'n': builder.Append('\n'); break;
					case 'r': builder.Append('\r'); break;
					case 't': builder.Append('\t'); break;
					case 'u':
						int code;
						if (index + 4 > json.Length || !int.TryParse(json.Substring(index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
						{
							throw Error("Bad \\u escape", index);
						}
						builder.Append((char)code);
						index += 4;
						break;
					default:
						// index - 1 points at the character after the backslash.
						throw Error("Bad escape '\\" + c + "'", index - 1);
				}
			}
			throw Error("Unterminated string", start);
		}

		private static object ParseNumber(string json, ref int index)
		{
			int start = index;
			bool integral = true;
			// Greedily takes every character that may appear in a number and leaves validation to
			// TryParse.
			while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
			{
				if (json[index] == '.' || json[index] == 'e' || json[index] == 'E')
				{
					integral = false;
				}
				index++;
			}
			string text = json.Substring(start, index - start);
			long l;
			// "12" gives 12L, while "1.5" and "1e3" give doubles. 9223372036854775808, one more
			// than long.MaxValue, fails here and comes back as a double.
			if (integral && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
			{
				return l;
			}
			double d;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
			{
				return d;
			}
			// "-" alone or "1-2" fails both parses and lands here.
			throw Error("Bad number '" + text + "'", start);
		}

		private static object ParseWord(string json, ref int index, string word, object value)
		{
			// Compares only the word's length, so "trueX" yields true and leaves 'X' for the
			// caller, while a shorter tail such as "tru" fails.
			if (string.CompareOrdinal(json, index, word, 0, word.Length) != 0)
			{
				throw Error("Unexpected text", index);
			}
			index += word.Length;
			return value;
		}

		private static char Expect(string json, ref int index, params char[] expected)
		{
			SkipWhiteSpace(json, ref index);
			if (index >= json.Length || Array.IndexOf(expected, json[index]) < 0)
			{
				throw Error("Expected '" + new string(expected) + "'", index);
			}
			// Returns the matched character and moves past it, so callers can tell ',' from the
			// closing bracket.
			return json[index++];
		}

		private static void SkipWhiteSpace(string json, ref int index)
		{
			// char.IsWhiteSpace also accepts Unicode spaces beyond the four that JSON defines.
			while (index < json.Length && char.IsWhiteSpace(json[index]))
			{
				index++;
			}
		}

		private static SerializationException Error(string message, int index)
		{
			// Returned rather than thrown, so call sites read throw Error(...) and the compiler
			// can see that those paths end.
			return new SerializationException("Invalid JSON: " + message + " at position " + index);
		}

		#endregion
	}
}
