/*
 * Holds one JSON object as name/value pairs, keeping names in first-insertion order beside an
 * ordinal-keyed value map. Typed getters return null or an empty list when a value is missing or
 * of another type, instead of throwing, and serialization is handed to JsonText.
 */
using System;
using System.Collections.Generic;

namespace RalveTor.Licensing.Json
{
    internal sealed class JsonObject
    {
        /// <summary>
        /// Names in first-insertion order; setting a name again keeps its original position.
        /// </summary>
        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        public IReadOnlyList<string> Names { get { return _names; } }

        public bool Has(string name) { return _values.ContainsKey(name); }

        public object Get(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        public JsonObject Set(string name, object value)
        {
            if (!_values.ContainsKey(name)) { _names.Add(name); }
            // Boxed ints are widened to long so GetLong sees them: Set("n", 5) stores 5L and
            // GetLong("n") returns 5.
            _values[name] = value is int ? (long)(int)value : value;
            return this;
        }

        public string GetString(string name) { return Get(name) as string; }
        public long? GetLong(string name) { return Get(name) is long ? (long)Get(name) : (long?)null; }
        public bool? GetBool(string name) { return Get(name) is bool ? (bool)Get(name) : (bool?)null; }

        public JsonObject GetObject(string name) { return Get(name) as JsonObject; }

        /// <summary>
        /// Non-string items are skipped, so ["a", 1, "b"] yields a list of "a" and "b".
        /// </summary>
        public List<string> GetStringArray(string name)
        {
            var result = new List<string>();
            var raw = Get(name) as List<object>;
            if (raw != null)
            {
                foreach (var item in raw) { var text = item as string; if (text != null) { result.Add(text); } }
            }
            return result;
        }

        public List<JsonObject> GetObjectArray(string name)
        {
            var result = new List<JsonObject>();
            var raw = Get(name) as List<object>;
            if (raw != null)
            {
                foreach (var item in raw) { var obj = item as JsonObject; if (obj != null) { result.Add(obj); } }
            }
            return result;
        }

        public string ToJson() { return JsonText.Write(this); }
    }
}
