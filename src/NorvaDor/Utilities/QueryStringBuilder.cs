/*
 * Turns a parameter object into URL-encoded key=value text. BuildQueryList recurses through
 * dictionaries and non-string enumerables, nesting keys in brackets, until it reaches leaf values;
 * BuildQueryString then escapes each key and value and joins the pairs with the separator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NorvaDor.Utilities
{
    /// <summary>
    /// Flattens parameters into key and value pairs: nested dictionaries give "key[sub]", arrays and
    /// lists "key[0]".
    /// </summary>
    public static class QueryStringBuilder
    {
        public static string BuildQueryString(object parameters, string separator)
        {
            return string.Join(separator, BuildQueryList(parameters, separator).Select(
                (pair) => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(Convert.ToString(pair.Value) ?? "")));
        }

        public static List<KeyValuePair<string, object>> BuildQueryList(object parameters, string separator, string prefix = null)
        {
            List<KeyValuePair<string, object>> pairs = new List<KeyValuePair<string, object>>();
            if (parameters is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    pairs.AddRange(BuildQueryList(entry.Value, separator, prefix == null ? entry.Key.ToString() : prefix + "[" + entry.Key + "]"));
                }
            }
            else if (parameters is IEnumerable list && !(parameters is string))
            {
                int index = 0;
                foreach (object value in list)
                {
                    // Example: { ids: [4, 7] } yields ids[0]=4 and ids[1]=7; a top-level list has
                    // no prefix, so it yields the keys [0] and [1].
                    pairs.AddRange(BuildQueryList(value, separator, prefix + "[" + index++ + "]"));
                }
            }
            else if (prefix != null)
            {
                // A string counts as a leaf, not as a list of characters. A leaf with no key, such
                // as a bare top-level number, yields no pair; a null value is kept and written as
                // empty.
                pairs.Add(new KeyValuePair<string, object>(prefix, parameters));
            }
            return pairs;
        }
    }
}
