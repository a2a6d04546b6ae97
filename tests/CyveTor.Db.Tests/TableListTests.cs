/*
 * Checks how the table list read from a database classifies tables and guards migration. A new
 * empty database passes as a target while a core database is refused. A source needs version 1
 * registry entries and no lock held by the running process. The last test loads the SQL Server
 * scripts without opening a connection and checks that each one creates its table under the name
 * it was given.
 */
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using Newtonsoft.Json;

namespace CyveTor.Db.Tests;

public class TableListTests
{
    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task ProviderScriptsCreateEveryCoreDbTable(string provider)
    {
        var connectionProvider = await TestDatabase.CreateAsync(provider);
        using var connection = await connectionProvider.OpenAsync(default);
        // A freshly created database has no core tables, so it passes as a migration target.
        connectionProvider.ReadTableList(connection).AssertTargetDatabase();

        connectionProvider = await TestDatabase.CreateCoreDbAsync(provider, "log");
        using var coreDbConnection = await connectionProvider.OpenAsync(default);
        // The view shares the change table prefix but must not be listed as a table.
        await coreDbConnection.ExecuteNonQueryAsync("create view Cl_Ch_view as select * from Cl_Ch_log", [], default);
        var tables = connectionProvider.ReadTableList(coreDbConnection);

        // The list holds six tables, one per TableType, found regardless of the case the provider
        // reports.
        Assert.Equal(6, tables.Count);
        Assert.Equal("Registry", tables.GetOfType(TableType.Registry).Single(), ignoreCase: true);
        Assert.Equal("Sequence", tables.GetOfType(TableType.Sequence).Single(), ignoreCase: true);
        Assert.Equal("Document", tables.GetOfType(TableType.Document).Single(), ignoreCase: true);
        Assert.Equal("Cl_Ch_log", tables.GetOfType(TableType.ChangeLogChange).Single(), ignoreCase: true);
        Assert.Equal("Cl_Co_log", tables.GetOfType(TableType.ChangeLogContent).Single(), ignoreCase: true);
        Assert.Equal("Cl_Sm_log", tables.GetOfType(TableType.ChangeLogEntitySourceMap).Single(), ignoreCase: true);
        // A database that already holds core tables is refused as a target.
        Assert.Throws<InvalidOperationException>(tables.AssertTargetDatabase);
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task SourceDatabaseNeedsVersionOneAndNoRunningLock(string provider)
    {
        var connectionProvider = await TestDatabase.CreateCoreDbAsync(provider);
        using var connection = await connectionProvider.OpenAsync(default);
        foreach (var database in new[] { "Timeline", "Document", "Sequence" })
        {
            await connection.InsertRegistryEntryAsync($"Database/{database}/Version/1.0", "created");
        }
        // A lock held by process id int.MaxValue, which no running process is expected to have,
        // does not block the source check.
        await connection.InsertRegistryEntryAsync("Database/Timeline/Lock", LockOf(int.MaxValue));
        var tables = connectionProvider.ReadTableList(connection);
        DatabaseRegistryEntry[] Entries() => connection.AsQueryable().GetDatabaseRegistryEntries(default).ToArray();

        tables.AssertSourceDatabase(Entries(), assertLock: true);

        // A lock carrying this process's own id counts as in use.
        await connection.ExecuteNonQueryAsync("update Registry set Value = @Value where RegistryKey = 'Database/Timeline/Lock'",
            [DbQueryParameter.Create("Value", LockOf(Environment.ProcessId))], default);
        var exception = Assert.Throws<InvalidOperationException>(() => tables.AssertSourceDatabase(Entries(), assertLock: true));
        Assert.Equal("Database in use by CyveTor.", exception.Message);
        // With assertLock false, the lock is not checked.
        tables.AssertSourceDatabase(Entries(), assertLock: false);

        // Document version 2.0 becomes the latest version, which the source check does not
        // support.
        await connection.InsertRegistryEntryAsync("Database/Document/Version/2.0", "upgraded");
        Assert.Throws<NotSupportedException>(() => tables.AssertSourceDatabase(Entries(), assertLock: false));

        // Builds the lock value as JSON from the lock DTO.
        static string LockOf(int processId) => JsonConvert.SerializeObject(new DatabaseLockDto { ProcessId = processId, ProcessName = "CyveTor" });
    }

    [Fact]
    public void MsSqlScriptsLoadAndNameTheirTable()
    {
        // With "mssql", Get builds a provider from the connection string alone; the test never
        // opens it.
        var provider = (IDbMigrationTargetProvider)DbConnectionProvider.Get(null, "mssql", null, null, "Server=localhost");
        var tables = new[]
        {
            (TableType.Registry, "Registry"), (TableType.Sequence, "Sequence"), (TableType.Document, "Document"),
            (TableType.ChangeLogChange, "Cl_Ch_log"), (TableType.ChangeLogContent, "Cl_Co_log"), (TableType.ChangeLogEntitySourceMap, "Cl_Sm_log"),
        };

        foreach (var (type, name) in tables)
        {
            // Each script must begin with the create statement for the given name, and the target
            // name must equal the source name.
            Assert.StartsWith($"create table {name} (", provider.CreateTableScript(type, name, out var targetTableName));
            Assert.Equal(name, targetTableName);
        }
    }
}
