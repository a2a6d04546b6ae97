using System;
using System.Collections.Generic;
using System.Data;

namespace CyveTor.Db.Database;

/// <summary>
/// Maps .NET types to database-specific types (<see cref="System.Data.DbType" />).
/// </summary>
public static class DbTypeMap
{
    /// <summary>
    /// Keys are exact types, so int and int? need separate entries. Types not listed here, such as
    /// short, decimal or Guid, map to null.
    /// </summary>
    private static readonly Dictionary<Type, DbType> TypeMap = new()
    {
        { typeof(byte), DbType.Byte },
        { typeof(byte?), DbType.Byte },
        { typeof(int), DbType.Int32 },
        { typeof(int?), DbType.Int32 },
        { typeof(long), DbType.Int64 },
        { typeof(long?), DbType.Int64 },
        { typeof(DateTime), DbType.DateTime },
        { typeof(DateTime?), DbType.DateTime },
        { typeof(string), DbType.String },
        { typeof(bool), DbType.Boolean },
        { typeof(bool?), DbType.Boolean },
        { typeof(byte[]), DbType.Binary },
        { typeof(float), DbType.Single },
        { typeof(float?), DbType.Single }
    };

    /// <summary>
    /// Retrieves a database-specific type for a given .NET <see cref="Type" />
    /// </summary>
    /// <param name="type">
    /// .NET type of interest.
    /// </param>
    /// <returns></returns>
    public static DbType? GetDbType(this Type? type)
    {
        // A null or unmapped type yields null, which leaves type detection to the provider.
        return type is not null && TypeMap.TryGetValue(type, out var dbType) ? dbType : null;
    }
}
