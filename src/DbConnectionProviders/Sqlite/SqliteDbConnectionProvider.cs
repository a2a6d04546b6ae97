using CyveTor.Db.Database;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders.Sqlite;

public class SqliteDbConnectionProvider : IDbConnectionProvider, IDbMigrationSourceProvider, ITableListReader, IDbMigrationTargetProvider
{
    private readonly string? _password;

    public string ConnectionString { get; }

    public SqliteDbConnectionProvider(string? databasePath, string? password, string? connectionString)
    {
        // A given connection string wins over databasePath; with neither, the bare file name is
        // used.
        ConnectionString = connectionString ?? CreateConnectionString(databasePath ?? "CyveTorCore.db");
        _password = password;
    }

    private string CreateConnectionString(string databasePath)
    {
        // Mode=ReadWrite never creates the file, so opening a missing path fails; with pooling
        // off, disposing a connection releases the file.
        return $"Data Source={databasePath};Mode=ReadWrite;Pooling=False";
    }

    public async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ConnectionString);
        try
        {
            // No password check here, so a wrong key surfaces on the first real query.
            return await connection.OpenAsync(_password, checkPassword: false, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The caller never receives the connection when the open or key step fails, so it is
            // disposed here.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false for every call.
    /// </summary>
    public bool SupportsTransactionSnapshot() => false;

    public string[] ReadTableList(DbTransaction transaction)
    {
        return transaction.EnumerateValues("select name from sqlite_master where type='table'").Select(r => r[0].AsString()!).ToArray();
    }

    public string? CreateChangeLogChangeTableScript(string tableName, out string targetTableName)
    {
        // The reported target name is lowercased while the script keeps the original case; SQLite
        // table names ignore case, so both refer to the same table.
        targetTableName = tableName.ToLowerInvariant();
        return SqliteScripts.CreateChangeLogChangeTable.Replace("{TableName}", tableName);
    }

    public string? CreateChangeLogContentTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName.ToLowerInvariant();
        return SqliteScripts.CreateChangeLogContentTable.Replace("{TableName}", tableName);
    }

    public string? CreateEntitySourceMapTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return SqliteScripts.CreateEntitySourceMapTable.Replace("{TableName}", tableName);
    }

    public string? CreateRegistryTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        // This script, like the document and sequence scripts, takes no table name, so tableName
        // only sets the reported target.
        return SqliteScripts.CreateRegistryTable;
    }

    public string? CreateDocumentTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return SqliteScripts.CreateDocumentTable;
    }

    public string? CreateSequenceTableScript(string tableName, out string targetTableName)
    {
        targetTableName = tableName;
        return SqliteScripts.CreateSequenceTable;
    }

    public TableColumn[] ReadTableColumns(DbTransaction transaction, string tableName)
    {
        return transaction.Enumerate("PRAGMA table_info(" + tableName + ")").Select(r => new TableColumn(r["name"].AsString()!, GetDotNetNativeType(r["type"].AsString()!), !r["notnull"].AsBoolean())).ToArray();
    }

    public Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object?[][] rows, CancellationToken cancellationToken)
    {
        return ((SqliteTransaction)transaction).InsertRowsAsync(tableName, columns, rows, cancellationToken);
    }

    public IEnumerable<object?[]> ReadTableValues(DbTransaction transaction, string tableName, TableColumn[] tableColumns)
    {
        // Column names are bracketed and each value is converted by the column at its position,
        // e.g. a datetime column through its DateTime type; ToArray reads the whole table before
        // returning.
        return transaction.EnumerateValues($"select {string.Join(",", tableColumns.Select(x => "[" + x.Name + "]"))} from {tableName}").Select(row => row.Select((rowValue, i) => tableColumns[i].GetValueAsDotNetType(rowValue)).ToArray()).ToArray();
    }

    // https://learn.microsoft.com/en-us/dotnet/standard/data/sqlite/types
    // SQLite types: NULL, INTEGER, REAL, TEXT, BLOB
    // Column data type name can be anything but these basic types are supported for conversions:
    private readonly static IReadOnlyDictionary<string, Type> DotNetNativeTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) { { "text", typeof(string) }, { "datetime", typeof(DateTime) }, { "timestamp", typeof(DateTime) }, { "int", typeof(int) }, { "blob", typeof(byte[]) }, { "bigint", typeof(long) } };

    /// <summary>
    /// The lookup ignores case, so INT matches int, but the name must match exactly: e.g. integer
    /// or varchar(10) is not in the table and throws ArgumentOutOfRangeException.
    /// </summary>
    private Type GetDotNetNativeType(string sqliteType)
    {
        return DotNetNativeTypes.GetValueOrDefault(sqliteType) ?? throw new ArgumentOutOfRangeException(sqliteType);
    }
}
