/*
 * Converts loosely typed values to concrete types, treating DBNull like null. Each AsX method
 * returns a value already of the target type directly and otherwise defers to Convert.ToX; each
 * AsNullableX wraps it, mapping null or DBNull to null first. ConvertTo is the generic route, and
 * every IsAnyOf overload ends in the comparer-based one.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace CyveTor.Db;

public static class ObjectExtensions
{
    public static T? ConvertTo<T>(this object? value)
    {
        if (value == null || value == DBNull.Value)
        {
            // default(T) is non-null only for non-nullable value types: ConvertTo<int>(null)
            // throws, while ConvertTo<int?>(DBNull.Value) or ConvertTo<string>(null) return null.
            if (!Equals(default(T), default(object)))
                throw new InvalidCastException($"Cannot assign value null to type {typeof(T)}.");

            return default;
        }

        if (value is T variableValue)
            return variableValue;

        var conversionType = typeof(T).UnderlyingSystemType;

        // Nullable<T> targets convert to T, whose boxed result casts back to T?. Example:
        // ConvertTo<int?>("42") converts to int under the invariant culture, giving 42.
        return (T) Convert.ChangeType(value, Nullable.GetUnderlyingType(conversionType) ?? conversionType,
            CultureInfo.InvariantCulture);
    }

    public static bool IsAnyOf<T>(this T value, params T[] values)
    {
        return value.IsAnyOf(EqualityComparer<T>.Default, values);
    }

    public static bool IsAnyOf<T>(this T value, IEnumerable<T> values)
    {
        return value.IsAnyOf(EqualityComparer<T>.Default, values);
    }

    public static bool IsAnyOf<T>(this T value, IEqualityComparer<T> comparer, params T[] values)
    {
        return value.IsAnyOf(comparer, (IEnumerable<T>) values);
    }

    public static bool IsAnyOf<T>(this T value, IEqualityComparer<T> comparer, IEnumerable<T> values)
    {
        // An empty list of values always gives false.
        return values.Any(arrayValue => comparer.Equals(value, arrayValue));
    }

    public static string ToJson(this object value)
    {
        return JsonConvert.SerializeObject(value);
    }

    public static bool IsNull(this object? value)
    {
        return value is null || value == DBNull.Value;
    }

    public static byte AsByte(this object value)
    {
        // Convert.ToByte throws OverflowException out of range, as for 300, and rounds fractions
        // to the nearest even value, so 2.5 gives 2.
        return value is byte variableValue ? variableValue : Convert.ToByte(value);
    }

    public static byte? AsNullableByte(this object? value)
    {
        return value.IsNull() ? null : value.AsByte();
    }

    public static int AsInt32(this object value)
    {
        // Strings go through Convert with the current culture, unlike the invariant parsing in
        // AsDateTime.
        return value is int variableValue ? variableValue : Convert.ToInt32(value);
    }

    public static int? AsNullableInt32(this object? value)
    {
        return value.IsNull() ? null : value.AsInt32();
    }

    public static short AsInt16(this object value)
    {
        return value is short variableValue ? variableValue : Convert.ToInt16(value);
    }

    public static short? AsNullableInt16(this object? value)
    {
        return value.IsNull() ? null : value.AsInt16();
    }

    public static long AsInt64(this object value)
    {
        return value is long variableValue ? variableValue : Convert.ToInt64(value);
    }

    public static long? AsNullableInt64(this object? value)
    {
        return value.IsNull() ? null : value.AsInt64();
    }

    public static double AsDouble(this object value)
    {
        return value is double variableValue ? variableValue : Convert.ToDouble(value);
    }

    public static double? AsNullableDouble(this object? value)
    {
        return value.IsNull() ? null : value.AsDouble();
    }

    public static DateTime AsDateTime(this object value)
    {
        return value switch
        {
            DateTime variableValue => variableValue,
            string stringValue => DateTime.Parse(stringValue, CultureInfo.InvariantCulture),
            _ => Convert.ToDateTime(value)
        };
    }

    public static DateTime? AsNullableDateTime(this object? value)
    {
        return value.IsNull() ? null : value.AsDateTime();
    }

    /// <summary>
    /// Strings carrying an offset are shifted to UTC while parsing; DateTime inputs are not
    /// converted, and SpecifyKind only relabels their clock time as UTC, so a Local value keeps its
    /// hour.
    /// </summary>
    public static DateTime AsUtcDateTime(this object value)
    {
        var dateTime = value switch
        {
            DateTime variableValue => variableValue,
            string stringValue => DateTime.Parse(stringValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
            _ => Convert.ToDateTime(value)
        };

        return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
    }

    public static DateTime? AsNullableUtcDateTime(this object? value)
    {
        return value.IsNull() ? null : value.AsUtcDateTime();
    }

    public static bool AsBoolean(this object value)
    {
        return value is bool variableValue ? variableValue : Convert.ToBoolean(value);
    }

    public static bool? AsNullableBoolean(this object? value)
    {
        return value.IsNull() ? null : value.AsBoolean();
    }

    public static string? AsString(this object? value, IFormatProvider? formatProvider = null)
    {
        // The format provider only affects non-string values; with null, Convert.ToString uses the
        // current culture.
        return value.IsNull()
            ? null
            : value is string variableValue
                ? variableValue
                : Convert.ToString(value, formatProvider);
    }

    public static byte[]? AsByteArray(this object? value)
    {
        // Only null, DBNull or an actual byte[] are accepted; any other object makes the cast
        // throw InvalidCastException.
        return value.IsNull() ? null : (byte[]?) value;
    }
}
