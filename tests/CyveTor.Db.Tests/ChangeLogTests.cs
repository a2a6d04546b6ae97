/*
 * Checks the change log storage on both SQLite and PostgreSQL. Each test opens a fresh core
 * database holding one change log named "log", whose document sets a content size of 3, then adds
 * changes and reads them back through the queryable. Changes are packed into numbered content
 * rows. Each change row records the last sequence and the content id of one content row, and a
 * database sequence tracks the content ids. The private helpers build changes whose change id
 * repeats the sequence in both parts and whose single "name" value is the entity type and
 * sequence, and the assertions rely on both.
 */
using System.Data.Common;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;

namespace CyveTor.Db.Tests;

public class ChangeLogTests
{
    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task AddChangesPacksFullContentsAndUpdatesTheChangeLog(string provider)
    {
        using var connection = await OpenChangeLogAsync(provider);
        var queryable = connection.AsQueryable();

        // Content size 3 means changes 1 to 3 fill content 1 and change 4 starts content 2, giving
        // the change rows (3, 1) and (4, 2) checked below.
        var result = await queryable.AddChangesAsync(ReadChangeLog(queryable),
            [Create(1, EntityTypes.Activity, 10), Create(2, EntityTypes.Activity, 11), Create(3, EntityTypes.Group, 12), Create(4, EntityTypes.GroupList, 13)], default);

        // The result's counts depend on the entity types of the batch: two activities, a group and
        // a group list give (2, 1, 1, 0), while the folder and the unlisted type below give (0, 0,
        // 0, 1).
        Assert.Equal(new AddChangesResult(2, 1, 1, 0), result);
        Assert.Equal([(3, 1), (4, 2)], queryable.GetChangeRows("log", default).Select(r => (r.LastSequence, r.ContentId)));

        // The partly filled content 2 is not kept. Change 4 is repacked with 5 and 6 into a new
        // content 3, so the change rows become (3, 1) and (6, 3).
        result = await queryable.AddChangesAsync(ReadChangeLog(queryable), [Create(5, EntityTypes.Folder, 14), Create(6, "other", 15)], default);

        Assert.Equal(new AddChangesResult(0, 0, 0, 1), result);
        Assert.Equal([(3, 1), (6, 3)], queryable.GetChangeRows("log", default).Select(r => (r.LastSequence, r.ContentId)));
        // Change ids stored inside the content show both parts of the random sequence, which the
        // ChangeId helper sets equal, e.g. "4,4".
        Assert.Equal(["4,4", "5,5", "6,6"], queryable.GetContentRows("log", 3, 3, default).Single().Content.DeserializeChanges().Select(c => c.ChangeId));
        Assert.Equal([1, 2, 3, 4, 5, 6], queryable.GetChanges(ChangeQuery.Create("log"), default).Select(c => c.ChangeId.Sequence));
        // The change log document is updated too: its entity id becomes 15, the largest entity id
        // added, and its committed range runs from the first to the last change id.
        var changeLog = ReadChangeLog(queryable);
        Assert.Equal(15, changeLog.EntityId);
        Assert.Equal(new RandomSequenceRange(ChangeId(1), ChangeId(6)), changeLog.CommitedRange);
        // The content id sequence is stored under a name built from the change log key and holds
        // 3, the last content id used.
        Assert.Equal("3", queryable.GetDatabaseSequenceEntries(default).Single(s => s.Name == "Timeline/Content/log/Id").Value);
        Assert.Equal((6, 3), queryable.GetChangeRowsMaxLastSequenceWithChangeId("log"));
        Assert.Equal(3, queryable.GetContentMaxContentId("log"));
        // Content ids from 2 on return only 3, which shows that content 2 was removed when it was
        // repacked.
        Assert.Equal([3], queryable.GetContentIdsFrom("log", 2));
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task GetChangesFiltersByEachQueryField(string provider)
    {
        using var connection = await OpenChangeLogAsync(provider);
        var queryable = connection.AsQueryable();
        // The update keeps entity 10 and the activity type of the change it is made from, but gets
        // sequence 5 and the name "renamed", so it matches several of the filters below.
        var update = Create(4, EntityTypes.Activity, 10).CreateUpdate(ChangeId(5), Values("renamed"));
        await queryable.AddChangesAsync(ReadChangeLog(queryable),
            [Create(1, EntityTypes.Activity, 10), Create(2, EntityTypes.Group, 11), Create(3, EntityTypes.Activity, 12), Create(4, EntityTypes.Folder, 13), update], default);
        // Runs a query and keeps just the sequences, in the order GetChanges yields them.
        int[] Sequences(ChangeQuery query) => queryable.GetChanges(query, default).Select(c => c.ChangeId.Sequence).ToArray();
        var all = ChangeQuery.Create("log");

        // The sequence range includes both of its ends.
        Assert.Equal([2, 3, 4], Sequences(all with { FromSequence = 2, ToSequence = 4 }));
        // Entity types compare without regard to case: the stored type is "activity", as the names
        // in the last test show.
        Assert.Equal([1, 3, 5], Sequences(all with { EntityType = "ACTIVITY" }));
        Assert.Equal([5], Sequences(all with { ChangeType = ChangeType.Update }));
        Assert.Equal([1, 5], Sequences(all with { EntityId = 10 }));
        Assert.Equal([5], Sequences(all with { ChangeId = ChangeId(5) }));
        // A change id matches only when both parts agree, so sequence 5 with a different second
        // part finds nothing.
        Assert.Empty(Sequences(all with { ChangeId = new RandomSequence(5, 1) }));
        Assert.Equal([5], Sequences(all with { FieldName = "name", FieldValue = "renamed" }));
        // A field name with a null value matches no change at all. If the value filter were
        // ignored, every change would match, since all of them have a name field.
        Assert.Empty(Sequences(all with { FieldName = "name", FieldValue = null }));
        Assert.Equal([4], Sequences(all with { ContentId = 2 }));
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task RemovedAndClearedChangesAreGone(string provider)
    {
        using var connection = await OpenChangeLogAsync(provider);
        var queryable = connection.AsQueryable();
        // Five activity changes, each with an entity id equal to its sequence, fill contents 1 and
        // 2 at content size 3.
        await queryable.AddChangesAsync(ReadChangeLog(queryable), Enumerable.Range(1, 5).Select(s => Create(s, EntityTypes.Activity, s)), default);

        // Removing the range 4 to 5 returns the removed changes themselves.
        var removed = await queryable.RemoveExistingChangesAsync("log", 4, 5, default);

        Assert.Equal([4, 5], removed.Select(c => c.ChangeId.Sequence));
        Assert.Equal([1, 2, 3], queryable.GetChanges(ChangeQuery.Create("log"), default).Select(c => c.ChangeId.Sequence));

        // Clearing removes all change rows, content rows and the content id sequence. It also
        // resets the change log document's entity id, committed range and last change id.
        await queryable.ClearChangeLogAsync("log", default);

        Assert.Empty(queryable.GetChangeRows("log", default));
        Assert.Null(queryable.GetContentMaxContentId("log"));
        Assert.Empty(queryable.GetDatabaseSequenceEntries(default));
        var changeLog = ReadChangeLog(queryable);
        Assert.Equal((0, null, null), (changeLog.EntityId, changeLog.CommitedRange, changeLog.LastChangeId));
    }

    [Theory, InlineData("sqlite"), InlineData("postgresql")]
    public async Task UpdateChangeRewritesTheChangeInsideItsContent(string provider)
    {
        using var connection = await OpenChangeLogAsync(provider);
        var queryable = connection.AsQueryable();
        await queryable.AddChangesAsync(ReadChangeLog(queryable), Enumerable.Range(1, 4).Select(s => Create(s, EntityTypes.Activity, s)), default);
        // Rename keeps the change id, type and entity of the change and replaces only its values,
        // so only the name inside the stored content changes.
        Change Rename(Change change) => Change.CreateNew(change.ChangeId, change.EntityType, change.EntityId, Values("renamed"));

        // Updates run inside an explicit transaction and take effect on commit. The refused calls
        // inside it do not stop the commit.
        using (var transaction = await connection.BeginTransactionAsync())
        {
            // A null third argument skips the extra check. The argument 4 matches change 4, whose
            // sequence and entity id are both 4, while 1 matches neither for change 3 and is
            // refused, as is the unknown sequence 9.
            await transaction.UpdateChangeAsync("log", 2, null, Rename, default);
            await transaction.UpdateChangeAsync("log", 4, 4, Rename, default);
            await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.UpdateChangeAsync("log", 3, 1, Rename, default));
            await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.UpdateChangeAsync("log", 9, null, Rename, default));
            await transaction.CommitAsync();
        }

        Assert.Equal(["activity 1", "renamed", "activity 3", "renamed"],
            queryable.GetChanges(ChangeQuery.Create("log"), default).Select(c => c.NewValues.GetValue<string>("name")));
    }

    /// <summary>
    /// Each call creates a new core database with the "log" change log tables and then inserts its
    /// ChangeLog document. The caller owns and disposes the returned connection.
    /// </summary>
    private static async Task<DbConnection> OpenChangeLogAsync(string provider)
    {
        var connectionProvider = await TestDatabase.CreateCoreDbAsync(provider, "log");
        var connection = await connectionProvider.OpenAsync(default);
        await connection.InsertDocumentAsync("ChangeLog", "log", "{\"contentSize\":3,\"entityId\":0}");
        return connection;
    }

    /// <summary>
    /// The null-forgiving operator relies on OpenChangeLogAsync having inserted the ChangeLog
    /// document.
    /// </summary>
    private static ChangeLog ReadChangeLog(DbQueryable queryable) => queryable.GetChangeLog("log", default)!.CreateChangeLog();

    private static RandomSequence ChangeId(int sequence) => new(sequence, sequence);

    private static EntityValues Values(string name) => new(new KeyValuePair<string, object>("name", name));

    /// <summary>
    /// Names a change after its type and sequence, e.g. Create(2, EntityTypes.Activity, 11) gets
    /// the name "activity 2".
    /// </summary>
    private static Change Create(int sequence, string entityType, int entityId)
        => Change.CreateNew(ChangeId(sequence), entityType, entityId, Values(entityType + " " + sequence));
}
