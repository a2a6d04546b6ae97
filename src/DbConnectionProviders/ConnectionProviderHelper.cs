/*
 * Converts a raw database value to the .NET type a TableColumn declares, using the nullable or
 * plain ObjectExtensions converter according to its Nullable flag; types without a branch pass
 * through unchanged.
 */
namespace CyveTor.Db.DbConnectionProviders;

public static class ConnectionProviderHelper
{
    public static object GetValueAsDotNetType(this TableColumn tableColumn, object? value)
    {
        bool IsArrayOfTypeWithCode(TypeCode typeCode)
            => tableColumn.DotNetType.IsArray &&
               Type.GetTypeCode(tableColumn.DotNetType.GetElementType()) == typeCode;

        var nullable = tableColumn.Nullable;
        // Matching is by TypeCode, so a DotNetType of Nullable<T> gives TypeCode.Object and falls
        // through to the final return; nullability comes only from the Nullable flag.
        var typeCode = Type.GetTypeCode(tableColumn.DotNetType);

        if (typeCode == TypeCode.DateTime)
            return nullable
                ? value.AsNullableDateTime()
                : value.AsDateTime();

        if (typeCode == TypeCode.Int64)
            return nullable
                ? value.AsNullableInt64()
                : value.AsInt64();

        // For a nullable Int32 column, null or DBNull gives null, while a long 5 becomes int 5
        // through Convert.
        if (typeCode == TypeCode.Int32)
            return nullable
                ? value.AsNullableInt32()
                : value.AsInt32();

        if (typeCode == TypeCode.Byte)
            return nullable
                ? value.AsNullableByte()
                : value.AsByte();

        if (typeCode == TypeCode.Int16)
            return nullable
                ? value.AsNullableInt16()
                : value.AsInt16();

        if (typeCode == TypeCode.String)
            return value.AsString();

        if (IsArrayOfTypeWithCode(TypeCode.Byte))
            return value.AsByteArray();

        return value;
    }
}
