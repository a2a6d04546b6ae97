/*
 * Wraps a string-keyed dictionary as a read-only map of entity field values; merge, diff and
 * removal return new instances. Reads convert stored values to the requested type, for example
 * base64 strings to byte arrays and enumerables to arrays. GetDiffFrom and ValuesEqual compare
 * value sets structurally. They recurse into dictionaries and arrays and otherwise compare JSON
 * text.
 */
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using CyveTor.Db.Database;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace CyveTor.Db.CoreDb
{
    public class EntityValues : IReadOnlyDictionary<string, object>
    {
        public static readonly EntityValues Empty = new EntityValues(new Dictionary<string, object>());

        private readonly IDictionary<string, object> _values;

        /// <summary>
        /// Keeps the given dictionary without copying it, so later changes the caller makes to it
        /// show through.
        /// </summary>
        public EntityValues(IDictionary<string, object> values)
        {
            _values = values;
        }

        public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
        {
            // ToDictionary throws on duplicate keys.
            _values = values.ToDictionary();
        }

        public EntityValues(params KeyValuePair<string, object>[] values)
        {
            _values = values.ToDictionary();
        }

        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            return new EntityValues(values.Where(kv => kv.Value != null));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumeration is sorted by key, which gives a stable order; Keys and Values are not
            // sorted.
            return _values.OrderBy(kv => kv.Key).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count => _values.Count;

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return _values.TryGetValue(key, out value);
        }

        public object this[string key] => _values[key];

        public IEnumerable<string> Keys => _values.Keys;

        public IEnumerable<object> Values => _values.Values;

        public ExpandoObject ToExpando()
        {
            var expando = new ExpandoObject();
            foreach (KeyValuePair<string, object> kv in _values)
            {
                ((IDictionary<string, object>)expando).Add(kv.Key, kv.Value);
            }

            return expando;
        }

        public bool IsEmpty => Count == 0;

        public EntityValues AddOrReplaceWith(EntityValues values)
        {
            // For keys found in both, the argument's value wins. For example, {a:1,b:2} merged
            // with {b:3,c:4} gives a:1, b:3, c:4.
            return new EntityValues(_values.Where(kv => !values._values.ContainsKey(kv.Key)).Concat(values._values));
        }

        public EntityValues GetDiffFrom(EntityValues values)
        {
            return new EntityValues(EnumerateDiffFrom(values));
        }

        public EntityValues RemoveNullValues()
        {
            return new EntityValues(_values.Where(kv => kv.Value != null));
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(_values);
        }

        public T GetValue<T>(string fieldName)
        {
            if (!TryGetValue(fieldName, out object value))
            {
                throw new KeyNotFoundException($"Value for key '{fieldName}' does not exist.");
            }

            // A stored null converts to default(T), so it does not throw.
            return ConvertToValue<T>(value);
        }

        public T GetValueOrDefault<T>(string fieldName, T defaultValue = default)
        {
            if (!TryGetValue(fieldName, out object value))
            {
                return defaultValue;
            }

            return ConvertToValue<T>(value);
        }

        public T[] GetArray<T>(string fieldName)
        {
            if (!TryGetValue(fieldName, out object value))
            {
                throw new KeyNotFoundException($"Value for key '{fieldName}' does not exist.");
            }

            return ConvertToArray<T>(value);
        }

        public T[] GetArrayOrDefault<T>(string fieldName, T[] defaultValue = null)
        {
            if (!TryGetValue(fieldName, out object value))
            {
                return defaultValue;
            }

            return ConvertToArray<T>(value);
        }

        private static T[] ConvertToArray<T>(object value)
        {
            // Null is returned as null, and an existing T[] is returned as is.
            if (value == null || value is T[])
            {
                return (T[])value;
            }

            // Strings count as scalars, so "abc" becomes a one-element array rather than its
            // characters.
            if (value is System.Collections.IEnumerable && !(value is string))
            {
                return ((System.Collections.IEnumerable)value).Cast<object>().Select(ConvertToValue<T>).ToArray();
            }
            else
            {
                return new[] { ConvertToValue<T>(value) };
            }
        }

        private static T ConvertToValue<T>(object value)
        {
            if (value == null || value is T)
            {
                return value == null ? default : (T)value;
            }

            // Base64 text is decoded first. The resulting byte[] then passes through ChangeType
            // unchanged because its type already matches.
            if (typeof(T) == typeof(byte[]) && value is string)
            {
                value = Convert.FromBase64String((string)value);
            }

            Type underlyingType = typeof(T).GetTypeInfo().UnderlyingSystemType;
            // Nullable targets are converted to their underlying type, so a long 5 read as int?
            // gives 5. Invariant culture makes "1.5" parse the same on every machine.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(underlyingType) ?? underlyingType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The result describes how to get from the argument to this instance. With this {a:1,b:2}
        /// and the argument {b:3,c:4}, it yields a:1, b:2 and c:null.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> EnumerateDiffFrom(EntityValues values)
        {
            // The union covers keys that exist on either side, each once.
            IEnumerable<string> keys = values._values.Keys.Union(_values.Keys);
            foreach (string key in keys)
            {
                if (!values._values.TryGetValue(key, out object value1))
                {
                    // new value
                    yield return new KeyValuePair<string, object>(key, _values[key]);
                }
                else
                {
                    if (!_values.TryGetValue(key, out object value2))
                    {
                        // deleted value
                        yield return new KeyValuePair<string, object>(key, null);
                    }
                    else if (!ValuesEqual(value1, value2))
                    {
                        // changed value
                        yield return new KeyValuePair<string, object>(key, _values[key]);
                    }
                }
            }
        }

        public static bool ValuesEqual(object value1, object value2)
        {
            // This covers the same reference, both values null, and types with their own Equals.
            if (value1 == value2 || Equals(value1, value2))
            {
                return true;
            }

            if (value1 == null || value2 == null)
            {
                return false;
            }

            if (value1 is IDictionary && value2 is IDictionary)
            {
                var dict1 = (IDictionary)value1;
                var dict2 = (IDictionary)value2;
                // Dictionaries are equal when they have the same count and every key maps to equal
                // values, whatever the order.
                return dict1.Count == dict2.Count && dict1.Keys.Cast<object>().All(key => dict2.Contains(key) && ValuesEqual(dict1[key], dict2[key]));
            }
            else if (value1.GetType().IsArray && value2.GetType().IsArray)
            {
                var array1 = (IList)value1;
                var array2 = (IList)value2;
                // Arrays are compared element by element, in order.
                return array1.Count == array2.Count && Enumerable.Range(0, array1.Count).All(i => ValuesEqual(array1[i], array2[i]));
            }
            else
            {
                // Other values fall back to JSON text. For example, int 1 and long 1 fail Equals
                // but both serialize to "1", so they count as equal.
                return JsonConvert.SerializeObject(value1) == JsonConvert.SerializeObject(value2);
            }
        }
    }
}
