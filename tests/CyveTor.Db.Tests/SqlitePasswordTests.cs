/*
 * Checks SqliteDatabase.SetPasswordAsync on a real file in a new temporary folder. A plain
 * database is given a password, has it changed and then has it removed, and its one row must stay
 * readable after each step. ReadItemAsync opens the file with a given password, and
 * AssertRefusedAsync expects SQLite's encrypted-file error for any other password.
 */
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using Microsoft.Data.Sqlite;

namespace CyveTor.Db.Tests;

public class SqlitePasswordTests
{
    [Fact]
    public async Task PasswordCanBeSetChangedAndRemovedKeepingTheData()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = await SqliteDatabase.CreateEmptyDatabaseAsync(Path.Combine(dir, "core.db"), null, default);
        using (var connection = await new SqliteDbConnectionProvider(path, null, null).OpenAsync(default))
        {
            await connection.ExecuteScriptAsync("create table Item (Name text)\ngo\ninsert into Item values ('first')", default);
        }

        // The arguments are the file, its folder, the current password and the new one; null
        // stands for no password.
        await SqliteDatabase.SetPasswordAsync(path, dir, null, "one", default);
        Assert.Equal("first", await ReadItemAsync(path, "one"));
        await AssertRefusedAsync(path, null);
        await AssertRefusedAsync(path, "wrong");

        await SqliteDatabase.SetPasswordAsync(path, dir, "one", "two", default);
        Assert.Equal("first", await ReadItemAsync(path, "two"));
        await AssertRefusedAsync(path, "one");
        // A wrong current password fails with SQLite's own exception.
        await Assert.ThrowsAsync<SqliteException>(() => SqliteDatabase.SetPasswordAsync(path, dir, "wrong", null, default));

        await SqliteDatabase.SetPasswordAsync(path, dir, "two", null, default);
        Assert.Equal("first", await ReadItemAsync(path, null));
        await AssertRefusedAsync(path, "two");
        // After the three changes, only the database file remains in the folder.
        Assert.Single(Directory.GetFiles(dir));
    }

    private static async Task<string?> ReadItemAsync(string path, string? password)
    {
        using var connection = await new SqliteDbConnectionProvider(path, password, null).OpenAsync(default);
        return connection.EnumerateValues("select Name from Item").Single()[0].AsString();
    }

    private static async Task AssertRefusedAsync(string path, string? password)
    {
        var exception = await Assert.ThrowsAsync<SqliteException>(() => ReadItemAsync(path, password));
        Assert.Contains("file is encrypted or is not a database", exception.Message);
    }
}
