/*
 * Implements PostgreSQL access for migration: opening connections, listing base tables and their
 * columns in the public schema, reading table contents converted to .NET types, handing out
 * table-creation scripts and bulk-inserting rows through COPY. Column types resolve through a
 * fixed map of information_schema type names, so any other type makes reading fail.
 */
using System.Data.Common;
using CyveTor.Db.Database;
using Npgsql;

namespace CyveTor.Db.DbConnectionProviders.PostgreSql;

public class PostgreSqlDbConnectionProvider : IDbConnectionProvider, IDbMigrationSourceProvider, ITableListReader, IDbMigrationTargetProvider
{
    /// <summary>
    /// Keys are information_schema data_type names matched case-insensitively; smallint maps to
    /// short, which the COPY writer also accepts.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> DotNetNativeTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
    {
        { "text", typeof(string) },
        { "timestamp without time zone", typeof(DateTime) },
        { "bigint", typeof(long) },
        { "integer", typeof(int) },
        { "smallint", typeof(short) },
        { "bytea", typeof(byte[]) },
    };
    
    public string ConnectionString { get; }

    public PostgreSqlDbConnectionProvider(string connectionString)
    {
        this.ConnectionString = connectionString;
    }

    /// <summary>
    /// On success the caller owns the open connection; on failure it is disposed before the
    /// exception is rethrown.
    /// </summary>
    public async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new NpgsqlConnection(this.ConnectionString);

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

    public string[] ReadTableList(DbTransaction transaction)
    {
        // Only non-view tables in the public schema are listed.
        return transaction.EnumerateValues("select table_name from information_schema.tables where table_schema='public' and table_type <> 'VIEW'").Select(r => r[0] as string).ToArray()!;
    }

    public string CreateChangeLogChangeTableScript(string tableName, out string createdTableName)
    {
        // The reported name is lower-cased, so 'ChangeLog' becomes 'changelog', the form
        // PostgreSQL gives unquoted identifiers; the script itself receives the name as given.
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateChangeLogChangeTable.Replace("{TableName}", tableName);
    }

    public string CreateChangeLogContentTableScript(string tableName, out string createdTableName)
    {
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateChangeLogContentTable.Replace("{TableName}", tableName);
    }

    public string CreateEntitySourceMapTableScript(string tableName, out string createdTableName)
    {
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateEntitySourceMapTable.Replace("{TableName}", tableName);
    }
    /// <summary>
    /// The registry, document and sequence scripts are returned as stored; only the reported name
    /// depends on the argument.
    /// </summary>
    public string CreateRegistryTableScript(string tableName, out string createdTableName)
    {
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateRegistryTable;
    }

    public string CreateDocumentTableScript(string tableName, out string createdTableName)
    {
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateDocumentTable;
    }

    public string CreateSequenceTableScript(string tableName, out string createdTableName)
    {
        createdTableName = tableName.ToLowerInvariant();
        return PostgreSqlScripts.CreateSequenceTable;
    }

    public bool SupportsTransactionSnapshot()
    {
        return true;
    }

    public TableColumn[] ReadTableColumns(DbTransaction transaction, string tableName)
    {
        // The query is limited to the public schema; nullability is true when is_nullable equals
        // 'yes', ignoring case.
        return transaction.EnumerateValues("select column_name, data_type, is_nullable from information_schema.columns where table_schema = 'public' and table_name = @tableName", DbQueryParameter.Create("@tableName", tableName)).Select(r => new TableColumn(r[0].AsString(), GetDotNetNativeType(r[1].AsString()), r[2].AsString().EqualsIgnoringCase("yes"))).ToArray();
    }

    public IEnumerable<object[]> ReadTableValues(DbTransaction transaction, string tableName, TableColumn[] tableColumns)
    {
        // Column names are double-quoted so their case is kept; the table name is inserted as
        // given, and all rows are read before conversion.
        var rows = transaction.EnumerateValues($"select {string.Join(",", tableColumns.Select(x => "\"" + x.Name + "\""))} from {tableName}").ToArray();
        // Values are converted by position against tableColumns, which matches the select order.
        return rows.Select(row => row.Select((rowValue, i) => ConnectionProviderHelper.GetValueAsDotNetType(tableColumns[i], rowValue)).ToArray()).ToArray();
    }

    private Type GetDotNetNativeType(string postgreSqlType)
    {
        // An unmapped type such as 'numeric' throws ArgumentOutOfRangeException naming that type.
        return DotNetNativeTypes.GetValueOrDefault(postgreSqlType) ?? throw new ArgumentOutOfRangeException(postgreSqlType);
    }

    public Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object?[][] rows, CancellationToken cancellationToken)
    {
        // Uses the transaction's connection, which must be an NpgsqlConnection; the column names
        // are passed to COPY in the given order.
        return ((NpgsqlConnection)transaction.Connection!).InsertRowsUsingBulkCopyAsync(tableName, columns.Select(t => t.Name).ToArray(), rows, cancellationToken);
    }
}
