/*
 * Helpers for loosely typed string-keyed dictionaries: Obj builds one from alternating key/value
 * arguments, and the readers return null, empty text, false or an empty sequence when the
 * dictionary or key is absent, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalleVan.Live
{
    internal static class Payload
    {
        public static Dictionary<string, object> Obj(params object[] fields)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            // Arguments alternate key then value; an odd count fails on fields[i + 1], and a
            // repeated key makes Add throw.
            for (var i = 0; i < fields.Length; i += 2) result.Add((string)fields[i], fields[i + 1]);
            return result;
        }

        public static object Value(IDictionary<string, object> item, string key)
        {
            object value;
            return item != null && item.TryGetValue(key, out value) ? value : null;
        }
        public static string Text(IDictionary<string, object> item, string key) { return Value(item, key) as string ?? ""; }
        public static bool Flag(IDictionary<string, object> item, string key) { return object.Equals(Value(item, key), true); }
        public static IEnumerable<object> Array(IDictionary<string, object> item, string key)
        {
            var list = Value(item, key) as System.Collections.IList;
            return list == null ? Enumerable.Empty<object>() : list.Cast<object>();
        }
    }
}
