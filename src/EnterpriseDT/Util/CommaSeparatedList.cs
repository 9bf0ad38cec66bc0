using System;
using System.Collections.Generic;
using System.Text;

namespace EnterpriseDT.Util
{

    /// <summary>
    /// Convenience class for converting string and object lists to
    /// and from a comma separated list string and vice versa.
    /// </summary>
    public class CommaSeparatedList
    {
        /// <summary>
        /// Defines the sort order to apply when rendering an enumerated
        /// string list to a CSV string.
        /// </summary>
        public enum SortOrder
        {
            /// <summary>
            /// No sorting.
            /// </summary>
            None,
            /// <summary>
            /// Sort in ascending alphabetical order, case-insensitive.
            /// </summary>
            Ascending,
            /// <summary>
            /// Sort in descending alphabetical order, case-insensitive.
            /// </summary>
            Descending
        }

        #region Public methods - CSL Encoder

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <returns>A string comprising the elements of the list separated by commas.</returns>
        public static string ToString<T>(IEnumerable<T> list)
        {
            // All the overloads below pass through to the six-argument form, filling in a ","
            // separator, no prefix or suffix, no sorting and the item's own ToString as defaults.
            return ToString<T>(list, ",", null, null, SortOrder.None, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by commas.</returns>
        public static string ToString<T>(IEnumerable<T> list, ItemToString<T> toString)
        {
            return ToString<T>(list, ",", null, null, SortOrder.None, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <returns>A string comprising the elements of the list separated by commas.</returns>
        public static string ToString<T>(IEnumerable<T> list, SortOrder sort)
        {
            return ToString<T>(list, ",", null, null, sort, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by commas.</returns>
        public static string ToString<T>(IEnumerable<T> list, SortOrder sort, ItemToString<T> toString)
        {
            return ToString<T>(list, ",", null, null, sort, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator)
        {
            return ToString<T>(list, separator, null, null, SortOrder.None, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, ItemToString<T> toString)
        {
            return ToString<T>(list, separator, null, null, SortOrder.None, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, SortOrder sort)
        {
            return ToString<T>(list, separator, null, null, sort, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, SortOrder sort, ItemToString<T> toString)
        {
            return ToString<T>(list, separator, null, null, sort, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix)
        {
            return ToString<T>(list, separator, prefix, null, SortOrder.None, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, ItemToString<T> toString)
        {
            return ToString<T>(list, separator, prefix, null, SortOrder.None, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, SortOrder sort)
        {
            return ToString<T>(list, separator, prefix, null, sort, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, SortOrder sort, ItemToString<T> toString)
        {
            return ToString<T>(list, separator, prefix, null, sort, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="suffix">An optional suffix to each element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, string suffix)
        {
            return ToString<T>(list, separator, prefix, suffix, SortOrder.None, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="suffix">An optional suffix to each element of the list.</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, string suffix, ItemToString<T> toString)
        {
            return ToString<T>(list, separator, prefix, suffix, SortOrder.None, toString);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="suffix">An optional suffix to each element of the list.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, string suffix, SortOrder sort)
        {
            return ToString<T>(list, separator, prefix, suffix, sort, null);
        }

        /// <summary>
        /// Renders the string encodings of the given enumeration to a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="list">The enumeration.</param>
        /// <param name="separator">The 'comma' string, which may be any non-null string.</param>
        /// <param name="prefix">An optional prefix to each element of the list.</param>
        /// <param name="suffix">An optional suffix to each element of the list.</param>
        /// <param name="sort">The sort order (for string elements).</param>
        /// <param name="toString">A methodification defining how to dereference an element of the list.</param>
        /// <returns>A string comprising the elements of the list separated by 'commas'.</returns>
        public static string ToString<T>(IEnumerable<T> list, string separator, string prefix, string suffix, SortOrder sort, ItemToString<T> toString)
        {
            // Null items, and items whose string form is null, are dropped before sorting and
            // joining, so they never leave an empty slot between separators.
            List<string> stringList = new List<string>();
            foreach (T item in list)
            {
                if (item != null)
                {
                    string itemString = toString != null ? toString(item) : item.ToString();
                    if (itemString != null)
                    {
                        stringList.Add(itemString);
                    }
                }
            }

            if (sort != SortOrder.None)
            {
                // The comparison ignores case, and the sign is flipped to get descending order.
                // Items that differ only in case compare equal, and List.Sort does not keep them
                // in their input order.
                stringList.Sort(delegate(string s1, string s2)
                    {
                        return string.Compare(s1, s2, true)
                            * (sort == SortOrder.Ascending ? 1 : -1);
                    });
            }

            StringBuilder sb = new StringBuilder();
            foreach (string s in stringList)
            {
                // A separator goes before every element except the first. That test works only
                // because each appended element is non-empty or carries a prefix or suffix. An
                // empty first string with no prefix or suffix leaves the buffer empty, and the
                // next element then gets no separator.
                if (sb.Length > 0)
                {
                    sb.Append(separator);
                }

                // The prefix and suffix wrap each element, not the whole list. For example, prefix
                // "'" with the list a,b gives 'a','b'.
                if (!String.IsNullOrEmpty(prefix))
                {
                    sb.Append(prefix);
                }
                sb.Append(s);
                if (!String.IsNullOrEmpty(suffix))
                {
                    sb.Append(suffix);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Public methods - CSL Decoder (strings)

        /// <summary>
        /// Parses a string elements comprising the given CSV string.
        /// </summary>
        /// <param name="listString">A CSV string.</param>
        /// <returns>An array of objects parsed from the CSV string.</returns>
        /// <seealso cref="ItemParser&lt;T&gt;"/>
        public static string[] FromString(string listString)
        {
            // The identity parser returns each element unchanged, as a string.
            return FromString(listString, new ItemParser<string>(delegate(string s) { return s; }),
                ",", null, null);
        }

        /// <summary>
        /// Parses a string elements comprising the given CSV string.
        /// </summary>
        /// <param name="listString">A CSV string.</param>
        /// <param name="separator">The value-separator, or 'comma' string.</param>
        /// <returns>An array of objects parsed from the CSV string.</returns>
        /// <seealso cref="ItemParser&lt;T&gt;"/>
        public static string[] FromString(string listString, string separator)
        {
            return FromString(listString, new ItemParser<string>(delegate(string s) { return s; }),
                separator, null, null);
        }

        /// <summary>
        /// Parses a string elements comprising the given CSV string.
        /// </summary>
        /// <param name="listString">A CSV string.</param>
        /// <param name="separator">The value-separator, or 'comma' string.</param>
        /// <param name="prefix">An optional prefix to apply to each element.</param>
        /// <param name="suffix">An optional suffix to apply to each element.</param>
        /// <returns>An array of objects parsed from the CSV string.</returns>
        /// <seealso cref="ItemParser&lt;T&gt;"/>
        public static string[] FromString(string listString, string separator, string prefix, string suffix)
        {
            return FromString(listString, new ItemParser<string>(delegate(string s) { return s; }),
                separator, prefix, suffix);
        }

        #endregion

        #region Public methods - user-defined object parsing

        /// <summary>
        /// Parses a user-defined type from each element in a CSV string.
        /// </summary>
        /// <typeparam name="T">Type parameter.</typeparam>
        /// <param name="listString">A CSV string.</param>
        /// <param name="converter">A methodification defining how to parse an object from a string.</param>
        /// <param name="separator">The 'comma' string.</param>
        /// <param name="prefix">An optional prefix to each element.</param>
        /// <param name="suffix">An optional suffix to each element.</param>
        /// <returns>An array of objects of type T.</returns>
        /// <exception cref="ArgumentException">Separator is null or empty.</exception>
        public static T[] FromString<T>(string listString, ItemParser<T> converter, string separator, string prefix, string suffix)
        {
            // An empty separator would make IndexOf match at every position and never advance, so
            // it is rejected up front. A null listString is not checked, and fails at IndexOf.
            if (separator == null || separator == "")
            {
                throw new ArgumentException("No separator");
            }

            List<T> list = new List<T>();
            int start = 0;
            int index = listString.IndexOf(separator);
            while (true)
            {
                int end = index;
                if (end < 0)
                {
                    end = listString.Length;
                }

                // A prefix is removed only when it starts exactly at the element's start.
                // Otherwise the element is kept whole.
                if (prefix != null && listString.IndexOf(prefix, start) == start)
                {
                    start += prefix.Length;
                }
                int elementLength = end - start;
                // The suffix is removed only when it sits exactly at the element's tail, after
                // any prefix. Otherwise the element keeps its end.
                if (suffix != null && end - suffix.Length >= start
                    && listString.IndexOf(suffix, end - suffix.Length) == end - suffix.Length)
                {
                    elementLength -= suffix.Length;
                }

                // Empty elements, as in "a,,b", or elements that were nothing but prefix and
                // suffix, are skipped rather than added as empty strings.
                if (elementLength > 0)
                {
                    string element = listString.Substring(start, elementLength);
                    // Any exception the converter throws propagates, and the elements parsed so
                    // far are lost.
                    list.Add(converter(element));// Exception if not castable.
                }

                start = end + separator.Length;
                // A trailing separator ends the loop here without adding an empty element. An
                // empty listString still makes one pass, and yields an empty array because that
                // element's length is zero.
                if (start >= listString.Length)
                {
                    break;
                }
                index = listString.IndexOf(separator, start);
            }
            return list.ToArray();
        }

        #endregion
    } // class CommaSeparatedList
} // namespace EnterpriseDT.Util
