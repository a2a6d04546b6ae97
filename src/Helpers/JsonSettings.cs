/*
 * Shared Newtonsoft.Json settings: nulls omitted, camel-case property names, and date-like strings
 * kept as strings rather than parsed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CyveTor.Db;

public static class JsonSettings
{
    public static readonly JsonSerializerSettings Default = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
    };
}
