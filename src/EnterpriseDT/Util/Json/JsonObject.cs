/*
 * A JSON object that forwards every IDictionary member to an inner Dictionary<string, object>.
 * Lookup, duplicate-key and missing-key behaviour therefore follow Dictionary, and enumeration
 * follows its order. ToString renders the contents as compact JSON through JsonSerializer.
 */
using System.Collections;
using System.Collections.Generic;

namespace EnterpriseDT.Util.Json
{
	/// <summary>
	/// A JSON object: string keys mapped to values (string, long, double, bool, null,
	/// <see cref="JsonArray"/> or <see cref="JsonObject"/>). Keys keep their insertion order.
	/// </summary>
	public class JsonObject : IDictionary<string, object>
	{
		private readonly Dictionary<string, object> members = new Dictionary<string, object>();

		public object this[string key]
		{
			// A missing key throws KeyNotFoundException. Use TryGetValue when the key may be
			// absent.
			get { return members[key]; }
			// Adds or replaces. ParseObject relies on this, so a member name repeated in the text
			// keeps its last value.
			set { members[key] = value; }
		}

		public ICollection<string> Keys
		{
			get { return members.Keys; }
		}

		public ICollection<object> Values
		{
			get { return members.Values; }
		}

		public int Count
		{
			get { return members.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Add(string key, object value)
		{
			// Throws ArgumentException on a duplicate key, unlike the indexer's setter.
			members.Add(key, value);
		}

		public void Add(KeyValuePair<string, object> item)
		{
			members.Add(item.Key, item.Value);
		}

		public bool ContainsKey(string key)
		{
			return members.ContainsKey(key);
		}

		public bool Contains(KeyValuePair<string, object> item)
		{
			// True only when the key exists and its stored value equals item.Value by the default
			// equality comparer. Remove of a pair uses the same test.
			return ((ICollection<KeyValuePair<string, object>>)members).Contains(item);
		}

		public bool Remove(string key)
		{
			return members.Remove(key);
		}

		public bool Remove(KeyValuePair<string, object> item)
		{
			return ((ICollection<KeyValuePair<string, object>>)members).Remove(item);
		}

		public bool TryGetValue(string key, out object value)
		{
			return members.TryGetValue(key, out value);
		}

		public void Clear()
		{
			members.Clear();
		}

		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, object>>)members).CopyTo(array, arrayIndex);
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			return members.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return members.GetEnumerator();
		}

		public override string ToString()
		{
			// SerializeObject returns null when some value has a type it cannot write, and that
			// case shows here as an empty string.
			return JsonSerializer.SerializeObject(this) ?? string.Empty;
		}
	}
}
