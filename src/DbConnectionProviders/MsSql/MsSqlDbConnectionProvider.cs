/*
 * Implements SQL Server access for migration: opening connections, listing base tables and their
 * columns, reading table contents converted to .NET types, handing out table-creation scripts and
 * bulk-inserting rows. Column types are resolved through a fixed name-to-type map, so reading
 * fails on any column type outside it. Reads and inserts run through the caller's transaction.
 */
using Microsoft.Data.SqlClient;
using CyveTor.Db.Database;
using System.Data;
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders.MsSql;

public class MsSqlDbConnectionProvider : IDbConnectionProvider, IDbMigrationSourceProvider, ITableListReader, IDbMigrationTargetProvider
{
    /// <summary>
    /// Keys compare case-insensitively, so 'NVARCHAR' and 'nvarchar' both map to string.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> DotNetNativeTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
    {
        { "nvarchar", typeof(string) },
        { "datetime", typeof(DateTime) },
        { "bigint", typeof(long) },
        { "int", typeof(int) },
        { "tinyint", typeof(byte) },
        { "varbinary", typeof(byte[]) },
    };
    
    public string ConnectionString { get; }

    public MsSqlDbConnectionProvider(string connectionString)
    {
        this.ConnectionString = connectionString;
    }

    /// <summary>
    /// On success the caller owns the open connection and must dispose it; if opening fails, the
    /// connection is disposed here before the exception is rethrown.
    /// </summary>
    public async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(this.ConnectionString);

        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public bool SupportsTransactionSnapshot()
    {
        return true;
    }

    public string[] ReadTableList(DbTransaction transaction)
    {
        // Views are excluded, and the query is not limited to one schema.
        return transaction.EnumerateValues(
            "select table_name from information_schema.tables where table_type <> 'VIEW'").Select(r => r[0] as string).ToArray()!;
    }

    public TableColumn[] ReadTableColumns(DbTransaction transaction, string tableName)
    {
        // Each result row yields the column name, the resolved .NET type and nullability, which is
        // true when is_nullable is 'yes' in any letter case.
        return transaction.EnumerateValues("select column_name, data_type, is_nullable from information_schema.columns where table_name = @tableName", DbQueryParameter.Create("@tableName", tableName)).Select(r => new TableColumn(r[0].AsString(), this.GetDotNetNativeType(r[1].AsString()), r[2].AsString().EqualsIgnoringCase("yes"))).ToArray();
    }

    public IEnumerable<object[]> ReadTableValues(DbTransaction transaction, string tableName, TableColumn[] tableColumns)
    {
        // Column names are bracket-quoted, while the table name is inserted as given; all rows are
        // read into memory before any conversion.
        var rows = transaction.EnumerateValues($"select {string.Join(",", tableColumns.Select(x => "[" + x.Name + "]"))} from {tableName}").ToArray();
        // Each value is converted using the column at the same index, which lines up because the
        // select lists the columns in tableColumns order.
        return rows.Select(row => row.Select((rowValue, i) => ConnectionProviderHelper.GetValueAsDotNetType(tableColumns[i], rowValue)).ToArray()).ToArray();
    }

    private Type GetDotNetNativeType(string msSqlType)
    {
        // An unmapped type such as 'decimal' throws ArgumentOutOfRangeException naming that type.
        return DotNetNativeTypes.GetValueOrDefault(msSqlType) ?? throw new ArgumentOutOfRangeException(msSqlType);
    }

    /// <summary>
    /// The target name is the given name unchanged; this script and the next two substitute it for
    /// {TableName}.
    /// </summary>
    public string CreateChangeLogChangeTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateChangeLogChangeTable.Replace("{TableName}", tableName);
    }
    public string CreateChangeLogContentTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateChangeLogContentTable.Replace("{TableName}", tableName);
    }
    public string CreateEntitySourceMapTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateEntitySourceMapTable.Replace("{TableName}", tableName);
    }
    /// <summary>
    /// The registry, document and sequence scripts are returned as stored; the given name is only
    /// echoed back.
    /// </summary>
    public string CreateRegistryTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateRegistryTable;
    }
    public string CreateDocumentTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateDocumentTable;
    }
    public string CreateSequenceTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return MsSqlScripts.CreateSequenceTable;
    }

    public Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object?[][] rows, CancellationToken cancellationToken)
    {
        // The cast throws InvalidCastException when the transaction is not a SqlTransaction.
        return ((SqlTransaction)transaction).InsertRowsUsingBulkCopyAsync(tableName, columns, rows, cancellationToken);
    }
}
