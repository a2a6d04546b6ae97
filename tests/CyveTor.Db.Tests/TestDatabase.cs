/*
 * Builds isolated test databases and writes rows into them. CreateAsync makes an empty SQLite file
 * or a uniquely named PostgreSQL database and wraps it in a connection provider. CreateCoreDbAsync
 * builds on that: it runs the provider's own creation script for each core table, plus three
 * change-log tables per key. The insert helpers write Document and Registry rows with the fixed
 * UpdatedUtcTime and literal Timestamp strings, so tests can assert exact stored values.
 */
using System.Data;
using System.Data.Common;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using Npgsql;

namespace CyveTor.Db.Tests;

/// <summary>
/// Empty databases for one test each: a new SQLite file, or a new database on the PostgreSQL server
/// that CYVETOR_TEST_POSTGRESQL names; and the plain inserts that the library has no call for.
/// </summary>
public static class TestDatabase
{
    /// <summary>
    /// Fixed time with 123 milliseconds that both insert helpers store in UpdatedUtcTime, giving
    /// tests a known value to compare against.
    /// </summary>
    public static readonly DateTime UpdatedUtcTime = new(2026, 8, 1, 10, 20, 30, 123, DateTimeKind.Utc);

    /// <summary>
    /// Read on each access and throws only when the variable is unset, so only the PostgreSQL
    /// branches fail and SQLite tests still run.
    /// </summary>
    public static string PostgreSqlConnectionString =>
        Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRESQL")
        ?? throw new InvalidOperationException("CYVETOR_TEST_POSTGRESQL is not set: the PostgreSQL tests need a server (see README).");

    /// <summary>
    /// A new temporary subdirectory on every call keeps the fixed name core.db from colliding
    /// between tests.
    /// </summary>
    public static string CreateSqlitePath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "core.db");

    public static async Task<IDbConnectionProvider> CreateAsync(string provider)
    {
        // Any provider string other than "sqlite" takes the PostgreSQL path.
        if (provider == "sqlite")
        {
            // The path returned by CreateEmptyDatabaseAsync is handed to the provider, not the one
            // passed in.
            var path = await SqliteDatabase.CreateEmptyDatabaseAsync(CreateSqlitePath(), null, default);
            return DbConnectionProvider.Get(null, provider, path, null, null);
        }

        // Format "N" gives 32 hex digits without hyphens, so the name is unique per call and needs
        // no quoting; it is concatenated because create database takes no parameters.
        var database = "cyvetor_test_" + Guid.NewGuid().ToString("N");
        // This connection uses the database named in the server connection string, only to issue
        // create database, and is disposed before the new database is used.
        using (var connection = new NpgsqlConnection(PostgreSqlConnectionString))
        {
            await connection.OpenAsync();
            await connection.ExecuteNonQueryAsync("create database " + database, [], default);
        }
        // Keeps every server setting and swaps only the database name.
        var builder = new NpgsqlConnectionStringBuilder(PostgreSqlConnectionString) { Database = database };
        return DbConnectionProvider.Get(null, provider, null, null, builder.ConnectionString);
    }

    /// <summary>Creates a database with the CoreDb tables, made by the provider's own scripts, and the given change logs.</summary>
    public static async Task<IDbConnectionProvider> CreateCoreDbAsync(string provider, params string[] changeLogKeys)
    {
        var connectionProvider = await CreateAsync(provider);
        // Example: keys "A" give Registry, Sequence, Document, Cl_Ch_A, Cl_Co_A and Cl_Sm_A, six
        // tables created in that order.
        var tables = new[] { (TableType.Registry, "Registry"), (TableType.Sequence, "Sequence"), (TableType.Document, "Document") }
            .Concat(changeLogKeys.SelectMany(key => new[]
            {
                (TableType.ChangeLogChange, "Cl_Ch_" + key),
                (TableType.ChangeLogContent, "Cl_Co_" + key),
                (TableType.ChangeLogEntitySourceMap, "Cl_Sm_" + key),
            }));
        // One connection runs every script and is disposed when the method returns.
        using var connection = await connectionProvider.OpenAsync(default);
        foreach (var (type, name) in tables)
        {
            // The cast throws InvalidCastException if the provider does not implement
            // IDbMigrationTargetProvider; the target table name is discarded.
            await connection.ExecuteScriptAsync(((IDbMigrationTargetProvider)connectionProvider).CreateTableScript(type, name, out _), default);
        }
        return connectionProvider;
    }

    public static TableList ReadTableList(this IDbConnectionProvider provider, DbConnection connection)
    {
        // The transaction is disposed without a commit once the rows have been wrapped in a
        // TableList.
        using var transaction = connection.BeginTransaction();
        return new TableList(((ITableListReader)provider).ReadTableList(transaction));
    }

    /// <summary>
    /// Dispatches each TableType to its script method; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string CreateTableScript(this IDbMigrationTargetProvider provider, TableType type, string tableName, out string targetTableName)
        => type switch
        {
            TableType.Registry => provider.CreateRegistryTableScript(tableName, out targetTableName),
            TableType.Sequence => provider.CreateSequenceTableScript(tableName, out targetTableName),
            TableType.Document => provider.CreateDocumentTableScript(tableName, out targetTableName),
            TableType.ChangeLogChange => provider.CreateChangeLogChangeTableScript(tableName, out targetTableName),
            TableType.ChangeLogContent => provider.CreateChangeLogContentTableScript(tableName, out targetTableName),
            TableType.ChangeLogEntitySourceMap => provider.CreateEntitySourceMapTableScript(tableName, out targetTableName),
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };

    /// <summary>
    /// The key column name goes through the connection's EscapeName, IndexValue is always null, and
    /// Timestamp is the literal '1,7', in the same comma form RandomSequence.Parse reads.
    /// </summary>
    public static Task InsertDocumentAsync(this DbConnection connection, string documentType, string id, string content, string? key = null, string? owner = null)
        => connection.ExecuteNonQueryAsync(
            $"insert into Document (DocumentType, Id, {connection.AsQueryable().EscapeName("key")}, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content) " +
            "values (@DocumentType, @Id, @Key, null, @Owner, @UpdatedUtcTime, '1,7', @Content)",
            [
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("Id", id),
                DbQueryParameter.Create("Key", key),
                DbQueryParameter.Create("Owner", owner),
                DbQueryParameter.Create("UpdatedUtcTime", UpdatedUtcTime, DbType.DateTime2),
                DbQueryParameter.Create("Content", content),
            ],
            default);

    /// <summary>
    /// Value may be null; Timestamp is the literal '3,12345', the same string the RandomSequence
    /// test parses.
    /// </summary>
    public static Task InsertRegistryEntryAsync(this DbConnection connection, string key, string? value)
        => connection.ExecuteNonQueryAsync(
            "insert into Registry (RegistryKey, Value, Timestamp, UpdatedUtcTime) values (@Key, @Value, '3,12345', @UpdatedUtcTime)",
            [
                DbQueryParameter.Create("Key", key),
                DbQueryParameter.Create("Value", value),
                DbQueryParameter.Create("UpdatedUtcTime", UpdatedUtcTime, DbType.DateTime2),
            ],
            default);
}
