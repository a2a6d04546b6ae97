/*
 * Builds System.Text.Json options with camel-case names, relaxed escaping and nulls omitted, plus
 * an indented variant.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyveTor.Db;

public static class JsonOptions
{
    public static JsonSerializerOptions Default
    {
        get
        {
            // A new instance is built on every read, so callers may modify it without affecting
            // others.
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
        }
    }

    public static JsonSerializerOptions DefaultIndented
    {
        get
        {
            // Copies Default's settings and only adds indentation.
            return new JsonSerializerOptions(Default)
            {
                WriteIndented = true
            };
        }
    }
}
