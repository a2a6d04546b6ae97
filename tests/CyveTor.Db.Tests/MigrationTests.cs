/*
 * Checks copying a whole database between providers through the migration interfaces. A SQLite
 * core database is copied to PostgreSQL and back, and a PostgreSQL table with a smallint column is
 * copied to another PostgreSQL database. CopyAsync walks the source table list type by type,
 * creates each table on the target from the target's own script and inserts the source rows there.
 * ReadAll reduces every table to sorted text, so databases on different providers can be compared
 * for equality.
 */
using System.Data;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;

namespace CyveTor.Db.Tests;

public class MigrationTests
{
    [Fact]
    public async Task WholeDatabaseMovesFromSqliteToPostgreSqlAndBack()
    {
        var sqlite = await TestDatabase.CreateCoreDbAsync("sqlite", "log");
        using (var connection = await sqlite.OpenAsync(default))
        {
            // The data covers awkward values that must survive both copies: a null registry value,
            // tabs in a document key, a backslash in a source key and binary content.
            await connection.InsertRegistryEntryAsync("Database/Timeline/Version/1.0", null);
            await connection.InsertDocumentAsync("ChangeLog", "log", "{\"contentSize\":2}", key: "key\twith\ttabs", owner: "7");
            // Lines holding only "go" separate the statements of the script.
            await connection.ExecuteScriptAsync(
                "insert into Sequence values ('Timeline/Content/log/Id', 2)\ngo\n" +
                "insert into Cl_Ch_log values (2, 1)\ngo\ninsert into Cl_Ch_log values (3, 2)\ngo\n" +
                "insert into Cl_Sm_log values (5, 'source\\key')", default);
            // The content goes in through parameters, so the bytes reach the database as binary,
            // not as text.
            foreach (var (contentId, content) in new[] { (1, new byte[] { 0, 1, 92, 255 }), (2, new byte[] { 9, 10, 13 }) })
            {
                await connection.ExecuteNonQueryAsync("insert into Cl_Co_log values (@ContentId, @Content)",
                    [DbQueryParameter.Create("ContentId", contentId), DbQueryParameter.Create("Content", content)], default);
            }
        }
        var postgreSql = await TestDatabase.CreateAsync("postgresql");
        var back = await TestDatabase.CreateAsync("sqlite");

        // The copy goes to PostgreSQL and then on into a second, empty SQLite database, so a value
        // lost in either direction shows up.
        await CopyAsync(sqlite, postgreSql);
        await CopyAsync(postgreSql, back);

        var rows = ReadAll(sqlite);
        // There are six tables: registry, sequence, document and the three change log tables of
        // "log".
        Assert.Equal(6, rows.Count);
        // Binary content is compared as hex, with the columns inside each row sorted by name.
        Assert.Equal("content=00015CFF|contentid=1", rows["cl_co_log"][0]);
        Assert.Contains("|updatedutctime=2026-08-01 10:20:30.1230000", rows["document"].Single());
        // The same text for all three databases shows that every value survived both directions.
        Assert.Equal(rows, ReadAll(postgreSql));
        Assert.Equal(rows, ReadAll(back));
    }

    [Fact]
    public async Task SmallintColumnMovesBetweenPostgreSqlDatabases()
    {
        var source = await TestDatabase.CreateAsync("postgresql");
        using (var connection = await source.OpenAsync(default))
        {
            // The source map table is created by hand here with a smallint key, and its value 5
            // must copy unchanged.
            await connection.ExecuteScriptAsync("create table Cl_Sm_log (EntityId smallint not null primary key, SourceKey text not null)\ngo\ninsert into Cl_Sm_log values (5, 'key')", default);
        }
        var target = await TestDatabase.CreateAsync("postgresql");

        await CopyAsync(source, target);

        Assert.Equal(["entityid=5|sourcekey=key"], ReadAll(target)["cl_sm_log"]);
    }

    /// <summary>
    /// The providers must also implement the migration source and target interfaces, or the casts
    /// throw.
    /// </summary>
    private static async Task CopyAsync(IDbConnectionProvider source, IDbConnectionProvider target)
    {
        var sourceProvider = (IDbMigrationSourceProvider)source;
        var targetProvider = (IDbMigrationTargetProvider)target;
        using var sourceConnection = await source.OpenAsync(default);
        using var targetConnection = await target.OpenAsync(default);
        var tables = source.ReadTableList(sourceConnection);
        // The target must pass AssertTargetDatabase before anything is written; a database that
        // already holds core tables throws.
        target.ReadTableList(targetConnection).AssertTargetDatabase();
        // The serializable source transaction gives all table reads one consistent view. It is
        // disposed without commit, since nothing is written to the source.
        using var sourceTransaction = sourceConnection.BeginTransaction(IsolationLevel.Serializable);
        using var targetTransaction = targetConnection.BeginTransaction();

        // Tables are copied in TableType order, and within a type in the order the list gives.
        foreach (var type in Enum.GetValues<TableType>())
        {
            foreach (var tableName in tables.GetOfType(type))
            {
                // The target script may give the table another name, so the rows go to
                // targetTableName, not to the source name.
                var script = targetProvider.CreateTableScript(type, tableName, out var targetTableName);
                await targetTransaction.ExecuteScriptAsync(script, ignoreErrors: false, default);
                var columns = sourceProvider.ReadTableColumns(sourceTransaction, tableName);
                // ToArray reads all rows of the table before any insert, so one whole table is
                // held in memory at a time.
                var rows = sourceProvider.ReadTableValues(sourceTransaction, tableName, columns).ToArray();
                await targetProvider.InsertRowsAsync(targetTransaction, targetTableName, columns, rows, default);
            }
        }
        // Until this commit, nothing copied is visible in the target.
        await targetTransaction.CommitAsync();
    }

    /// <summary>Every table's rows, each row as its column names and values in one text, by lower-case table name.</summary>
    private static Dictionary<string, string[]> ReadAll(IDbConnectionProvider provider)
    {
        // Blocks on OpenAsync so that the synchronous dictionary build below can use the
        // connection.
        var sourceProvider = (IDbMigrationSourceProvider)provider;
        using var connection = provider.OpenAsync(default).Result;
        var tables = provider.ReadTableList(connection);
        using var transaction = connection.BeginTransaction();
        // Tables are keyed by lower-case name so keys match across providers that report different
        // case. Rows, and the columns within each row, are sorted so that their order doesn't
        // matter.
        return Enum.GetValues<TableType>().SelectMany(tables.GetOfType).ToDictionary(
            table => table.ToLowerInvariant(),
            table =>
            {
                var columns = sourceProvider.ReadTableColumns(transaction, table);
                return sourceProvider.ReadTableValues(transaction, table, columns)
                    .Select(row => string.Join("|", columns.Zip(row, (c, v) => c.Name.ToLowerInvariant() + "=" + Format(v)).Order()))
                    .Order()
                    .ToArray();
            });

        // Bytes become hex and DateTime a fixed format with seven fractional digits, so the text
        // doesn't depend on culture or provider. null stays null.
        static string? Format(object? value) => value switch
        {
            byte[] bytes => Convert.ToHexString(bytes),
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
            _ => value?.ToString(),
        };
    }
}
