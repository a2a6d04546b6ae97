/*
 * Checks the Registry and Sequence tables through the queryable on SQLite and PostgreSQL. The
 * tests read registry entries with their version and lock helpers, read SQLite times that carry an
 * offset as UTC, and insert, update and delete sequences. The class runs in its own non-parallel
 * collection because one test changes the TZ environment variable.
 */
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;

namespace CyveTor.Db.Tests;

/// <summary>
/// This collection, defined below, keeps these tests from running alongside others.
/// </summary>
[Collection(nameof(RegistryTests))]
public class RegistryTests
{
    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task RegistryGivesLatestVersionAndLock(string provider)
    {
        using var connection = await (await TestDatabase.CreateCoreDbAsync(provider)).OpenAsync(default);
        await connection.InsertRegistryEntryAsync("Database/Timeline/Version/1.0", "created");
        await connection.InsertRegistryEntryAsync("Database/Timeline/Version/1.2", "upgraded");
        await connection.InsertRegistryEntryAsync("Database/Timeline/Lock", "{\"ProcessId\":5,\"ProcessName\":\"Server\"}");
        await connection.InsertRegistryEntryAsync("Settings/Theme", null);
        // Another database whose name begins with "Timeline" and has a higher version checks that
        // GetLatestVersion matches the whole name.
        await connection.InsertRegistryEntryAsync("Database/TimelineArchive/Version/2.0", "other");

        var entries = connection.AsQueryable().GetDatabaseRegistryEntries(default).ToArray();

        Assert.Equal(5, entries.Length);
        var entry = entries.Single(e => e.Key == "Settings/Theme");
        // A null value stays null, and the time is read back with Kind Utc.
        Assert.Equal((null, new RandomSequence(3, 12345), TestDatabase.UpdatedUtcTime, DateTimeKind.Utc), (entry.Value, entry.Timestamp, entry.UpdatedUtcTime, entry.UpdatedUtcTime.Kind));
        var version = entries.GetLatestVersion("timeline");
        // The name matches regardless of case, and 1.2 is picked over 1.0 as the latest, with its
        // details.
        Assert.Equal(("Timeline", new Version(1, 2), "upgraded"), (version.Name, version.Version, version.Details));
        Assert.Null(entries.GetLatestVersion("Document"));
        // The lock value is JSON, and ProcessId is read from it.
        Assert.Equal(5, entries.GetDatabaseLock("Timeline").ProcessId);
        Assert.Null(entries.GetDatabaseLock("Document"));
    }

    [Fact]
    public async Task SqliteTimeWithAnOffsetIsReadAsUtc()
    {
        using var connection = await (await TestDatabase.CreateCoreDbAsync("sqlite")).OpenAsync(default);
        // 12:20:30.123 at +02:00 is 10:20:30.123 UTC, which must equal
        // TestDatabase.UpdatedUtcTime.
        await connection.ExecuteNonQueryAsync("insert into Registry values ('Settings/Theme', null, '3,1', '2026-08-01T12:20:30.123+02:00')", [], default);
        var zone = Environment.GetEnvironmentVariable("TZ");
        // A local zone that is neither UTC nor +02:00 would expose any conversion through local
        // time. ClearCachedData makes TimeZoneInfo.Local read TZ again.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.Equal(TestDatabase.UpdatedUtcTime, connection.AsQueryable().GetDatabaseRegistryEntries(default).Single().UpdatedUtcTime);
        }
        finally
        {
            // Restoring the old zone and clearing the cache again keeps the change from reaching
            // later tests.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task SequenceIsInsertedUpdatedAndDeleted(string provider)
    {
        using var connection = await (await TestDatabase.CreateCoreDbAsync(provider)).OpenAsync(default);
        var queryable = connection.AsQueryable();

        await queryable.SetSequenceAsync("a", 1, default);
        // Setting an existing name updates its value instead of adding a second entry.
        await queryable.SetSequenceAsync("a", 2, default);
        await queryable.SetSequenceAsync("b", 5, default);
        await queryable.CreateSequenceAsync("Timeline/Content/x/Id", 4, default);

        // Ordinal order puts the upper-case "Timeline..." name before the lower-case ones.
        Assert.Equal(["Timeline/Content/x/Id=4", "a=2", "b=5"], queryable.GetDatabaseSequenceEntries(default).Select(s => s.Name + "=" + s.Value).Order(StringComparer.Ordinal));

        await queryable.DeleteSequenceAsync("a", default);

        Assert.Equal(["Timeline/Content/x/Id", "b"], queryable.GetDatabaseSequenceEntries(default).Select(s => s.Name).Order(StringComparer.Ordinal));
    }
}

/// <summary>Runs the registry tests alone: one of them changes the local time zone.</summary>
[CollectionDefinition(nameof(RegistryTests), DisableParallelization = true)]
public class RegistryTestsCollection;
