/*
 * Checks how DbConnectionProvider.Get picks and sets up a provider from its five arguments: a
 * database name, a provider name, a SQLite path, a password and a connection string. The tests
 * open a keyed SQLite file and a PostgreSQL server and run queries on both. They also resolve the
 * client database to a per-user path, prompt on the console for a missing PostgreSQL connection
 * string and expect unknown names to be refused.
 */
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.PostgreSql;
using CyveTor.Db.DbConnectionProviders.Sqlite;

namespace CyveTor.Db.Tests;

public class DbConnectionProviderTests
{
    [Fact]
    public async Task GetOpensAKeyedSqliteDatabaseAndAPostgreSqlServer()
    {
        var path = await SqliteDatabase.CreateEmptyDatabaseAsync(TestDatabase.CreateSqlitePath(), "secret", default);
        // Provider names match regardless of case, as "SQLite" shows. The password must be the one
        // the file was created with.
        var sqlite = DbConnectionProvider.Get(null, "SQLite", path, "secret", null);
        var postgreSql = DbConnectionProvider.Get(null, "postgresql", null, null, TestDatabase.PostgreSqlConnectionString);

        Assert.IsType<PostgreSqlDbConnectionProvider>(postgreSql);
        foreach (var provider in new[] { sqlite, postgreSql })
        {
            using var connection = await provider.OpenAsync(default);
            Assert.Equal(1, (await connection.ExecuteScalarAsync("select 1", [], default)).AsInt32());
            // The decimal parameter 1.5 comes back as a value that both providers convert to the
            // double 1.5.
            Assert.Equal(1.5, (await connection.ExecuteScalarAsync("select @Value", [DbQueryParameter.Create("Value", 1.5m)], default)).AsDouble());
        }
    }

    [Fact]
    public void ClientDbIsTheCoreDbInTheUsersCyveTorFolder()
    {
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cyvetor", "CyveTorCore.db");

        // The client database ignores the given path and uses a file in the user's application
        // data folder.
        var provider = DbConnectionProvider.Get("client", null, "ignored.db", null, null);

        Assert.IsType<SqliteDbConnectionProvider>(provider);
        // The trailing semicolon checks that the whole path is the Data Source value, not just its
        // beginning.
        Assert.Contains("Data Source=" + expected + ";", provider.ConnectionString);
    }

    [Fact]
    public void PostgreSqlWithoutConnectionStringAsksForOneOnTheConsole()
    {
        var output = new StringWriter();
        var (oldIn, oldOut) = (Console.In, Console.Out);
        // Console input and output are swapped for the prompt and restored in finally, so later
        // tests keep the real console.
        Console.SetIn(new StringReader("Host=localhost\n"));
        Console.SetOut(output);
        try
        {
            var provider = DbConnectionProvider.Get(null, "postgresql", null, null, null);

            Assert.Equal("Connection string: ", output.ToString());
            Assert.Equal("Host=localhost", provider.ConnectionString);
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
    }

    [Fact]
    public void UnknownProviderOrDbIsRefused()
    {
        Assert.Throws<ArgumentException>(() => DbConnectionProvider.Get(null, "oracle", null, null, "Data Source=x"));
        Assert.Throws<ArgumentException>(() => DbConnectionProvider.Get("reports", null, null, null, null));
    }
}
