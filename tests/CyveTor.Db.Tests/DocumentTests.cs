/*
 * Checks the Document table through the queryable on SQLite and PostgreSQL. The tests read
 * documents by type and id and convert them to typed DTOs, resolve a change log key through a
 * timeline, update one document's content and delete all documents of a type. Each test works on a
 * fresh core database that OpenDocumentsAsync fills with seven documents. They are one timeline
 * naming "log" as its public and "undo" as its undo change log, the two change logs, a
 * subscription, a screenshot environment, a last-update record and one document of an unknown
 * type.
 */
using System.Data.Common;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;

namespace CyveTor.Db.Tests;

public class DocumentTests
{
    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task DocumentsAreReadByTypeAndIdAsTheirDtos(string provider)
    {
        using var connection = await OpenDocumentsAsync(provider);
        var queryable = connection.AsQueryable();
        // Dto expects exactly one matching document: Single throws if the query finds none or
        // several.
        object Dto(string type, string? id = null) => queryable.GetDocuments(DocumentQuery.Create(type, id), default).Single().ToDto();

        // DocumentQuery.All returns every document, including the one of unknown type.
        Assert.Equal(7, queryable.GetDocuments(DocumentQuery.All, default).Count());
        Assert.Equal(["log", "undo"], queryable.GetDocuments(DocumentQuery.Create("ChangeLog"), default).Select(d => d.Id).Order());
        var timeline = Assert.IsType<TimelineDto>(Dto("Timeline"));
        // SingleInstanceKey and OwnerId come from the key and owner given at insert, while the
        // public change log key is read from the JSON content.
        Assert.Equal(("tl", "single", 7, "1,7", "log"), (timeline.TimelineKey, timeline.SingleInstanceKey, timeline.OwnerId, timeline.Timestamp, timeline.PublicChangeLog.ChangeLogKey));
        var changeLog = Assert.IsType<ChangeLogDto>(Dto("ChangeLog", "log"));
        Assert.Equal(("log", 3, "1,7", TestDatabase.UpdatedUtcTime), (changeLog.ChangeLogKey, changeLog.ContentSize, changeLog.Timestamp, changeLog.UpdatedUtcTime));
        var subscription = Assert.IsType<TimelineSubscriptionDto>(Dto("TimelineSubscription"));
        Assert.Equal(("sub", "tl", "1,7"), (subscription.SubscriptionKey, subscription.TimelineKey, subscription.Timestamp));
        var screenshot = Assert.IsType<ScreenshotDocumentDto>(Dto("ScreenshotEnvironment"));
        // The id "9/env" with owner 9 yields user 9 and environment and storage id env, and the
        // sequence 4 comes from the content.
        Assert.Equal(("9", "env", "env", 4L), (screenshot.UserId, screenshot.EnvironmentId, screenshot.StorageId, screenshot.Sequence));
        var lastUpdate = Assert.IsType<TimelineLastUpdateDto>(Dto("TimelineLastUpdate"));
        Assert.Equal(("tl", "linux"), (lastUpdate.TimelineKey, lastUpdate.Environment["os"]));
        // Converting a document of unknown type throws instead of returning some other object.
        Assert.Throws<InvalidOperationException>(() => Dto("Unknown"));
        Assert.Equal(["log", "undo"], queryable.GetChangeLogs(default).Select(c => c.ChangeLogKey).Order());
        Assert.Equal(3, queryable.GetChangeLog("log", default)!.ContentSize);
        // A missing change log yields null, not an exception.
        Assert.Null(queryable.GetChangeLog("missing", default));
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task ChangeLogKeyIsFoundThroughItsTimeline(string provider)
    {
        using var connection = await OpenDocumentsAsync(provider);
        var queryable = connection.AsQueryable();

        // Without a timeline, the given change log key is returned unchecked.
        Assert.Equal("given", queryable.GetChangeLogKey(null, "given", default));
        // Timeline keys match regardless of case, and without a change log key the timeline's
        // public change log is used.
        Assert.Equal("log", queryable.GetChangeLogKey("TL", null, default));
        // A key listed among the timeline's undo change logs is accepted too.
        Assert.Equal("undo", queryable.GetChangeLogKey("tl", "undo", default));
        Assert.Throws<ArgumentException>(() => queryable.GetChangeLogKey(null, null, default));
        // Keys the timeline does not list throw, and so do unknown timelines.
        Assert.Throws<InvalidOperationException>(() => queryable.GetChangeLogKey("tl", "other", default));
        Assert.Throws<InvalidOperationException>(() => queryable.GetChangeLogKey("missing", null, default));

        // A timeline with no undo change logs still refuses a foreign key, with a message that
        // names both keys.
        await connection.InsertDocumentAsync("Timeline", "plain", "{\"name\":\"Work\",\"publicChangeLog\":{\"changeLogKey\":\"log\"}}");
        var refusal = Assert.Throws<InvalidOperationException>(() => queryable.GetChangeLogKey("plain", "foreign", default));
        Assert.Equal("Timeline 'plain' does not contain change log 'foreign'.", refusal.Message);
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task DocumentContentIsUpdatedAndATypeDeleted(string provider)
    {
        using var connection = await OpenDocumentsAsync(provider);
        var queryable = connection.AsQueryable();

        // The content update runs in a transaction and is visible after commit.
        using (var transaction = await connection.BeginTransactionAsync())
        {
            // Only the log document's content is replaced; undo keeps its content size of 3.
            await transaction.UpdateDocumentContent("ChangeLog", "log", "{\"contentSize\":5}", default);
            await transaction.CommitAsync();
        }
        // Deleting a type removes each document of that type, leaving six of the seven.
        await queryable.DeleteDocumentTypeFromDocument("TimelineSubscription", default);

        Assert.Equal(5, queryable.GetChangeLog("log", default)!.ContentSize);
        Assert.Equal(3, queryable.GetChangeLog("undo", default)!.ContentSize);
        Assert.Empty(queryable.GetDocuments(DocumentQuery.Create("TimelineSubscription"), default));
        Assert.Equal(6, queryable.GetDocuments(DocumentQuery.All, default).Count());
    }

    /// <summary>
    /// Each call builds a new core database and returns the connection open, owned by the caller.
    /// </summary>
    private static async Task<DbConnection> OpenDocumentsAsync(string provider)
    {
        var connection = await (await TestDatabase.CreateCoreDbAsync(provider)).OpenAsync(default);
        // The key and owner fill the document's extra columns, and the timeline lists "undo" as
        // its only undo change log.
        await connection.InsertDocumentAsync("Timeline", "tl",
            "{\"name\":\"Work\",\"publicChangeLog\":{\"changeLogKey\":\"log\"},\"undoChangeLogs\":[{\"changeLogKey\":\"undo\"}]}", key: "single", owner: "7");
        await connection.InsertDocumentAsync("ChangeLog", "log", "{\"contentSize\":3}");
        await connection.InsertDocumentAsync("ChangeLog", "undo", "{\"contentSize\":3}");
        await connection.InsertDocumentAsync("TimelineSubscription", "sub", "{\"subscriptionName\":\"sub\",\"timelineKey\":\"tl\"}");
        await connection.InsertDocumentAsync("ScreenshotEnvironment", "9/env", "{\"sequence\":4}", owner: "9");
        await connection.InsertDocumentAsync("TimelineLastUpdate", "tl", "{\"environment\":{\"os\":\"linux\"}}");
        await connection.InsertDocumentAsync("Unknown", "x", "[]");
        return connection;
    }
}
