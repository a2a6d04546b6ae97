/*
 * Newtonsoft.Json converter that reads JSON into EntityValues and does not support writing.
 * ReadValue switches on the current token and skips comments. The outermost object becomes an
 * EntityValues, nested objects become read-only dictionaries and arrays become read-only
 * collections. Scalars keep the reader's value. Nested values recurse through ReadValue with first
 * set to false, so only the outermost object is wrapped as EntityValues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyveTor.Db.CoreDb
{
    public class EntityValuesConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Because CanWrite is false, the serializer does not route writes here.
            throw new NotSupportedException($"EntityValuesConverter should only be used while deserializing.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // When the top-level token is an array, a ReadOnlyCollection is returned instead of an
            // EntityValues.
            return ReadValue(reader, first: true);
        }

        private object ReadValue(JsonReader reader, bool first)
        {
            // Leading comments are skipped, and running out of input while doing so throws.
            while (reader.TokenType == JsonToken.Comment)
            {
                if (!reader.Read())
                    throw new JsonSerializationException("Unexpected end when reading EntityValues.");
            }

            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    return ReadObject(reader, first);
                case JsonToken.StartArray:
                    return ReadList(reader);
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                case JsonToken.Undefined:
                case JsonToken.Date:
                case JsonToken.Bytes:
                    // Scalars are returned as the reader typed them; Null and Undefined give null.
                    return reader.Value;
                default:
                    throw new JsonSerializationException(string.Format("Unexpected token when converting EntityValues: {0}", reader.TokenType));
            }
        }

        private System.Collections.ObjectModel.ReadOnlyCollection<object> ReadList(JsonReader reader)
        {
            IList<object> list = new List<object>();

            // Each Read moves to the next element. A nested container is consumed up to its end
            // token, so the loop resumes after it.
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Comment:
                        break;
                    case JsonToken.EndArray:
                        return new System.Collections.ObjectModel.ReadOnlyCollection<object>(list);
                    default:
                        object v = ReadValue(reader, first: false);

                        list.Add(v);

                        break;
                }
            }

            // Reached when the input ends before the closing bracket.
            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
        }

        private object ReadObject(JsonReader reader, bool first)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        string propertyName = reader.Value.ToString();

                        if (!reader.Read())
                        {
                            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
                        }

                        object v = ReadValue(reader, first: false);

                        // If a property name repeats, the later value replaces the earlier one.
                        values[propertyName] = v;

                        break;
                    case JsonToken.EndObject:
                        // Only the outermost object becomes an EntityValues.
                        if (first)
                        {
                            return new EntityValues(values);
                        }
                        else
                        {
                            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(values);
                        }
                    case JsonToken.Comment:
                        break;
                }
            }

            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the EntityValues type is claimed, so the converter applies just to that type.
            return objectType == typeof(EntityValues);
        }

        public override bool CanWrite
        {
            get { return false; }
        }
    }
}
