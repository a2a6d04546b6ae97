/*
 * Checks how Change values are derived from one another without any database: updates and deletes
 * built from an earlier change, undo changes, partial undo and the squashing of two changes of one
 * entity. Most tests start from Created, a create of activity 7 with three fields, and compare the
 * OldValues and NewValues of the results. The ids use 0 as their second part, so only the sequence
 * tells them apart.
 */
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Tests;

public class ChangeTests
{
    /// <summary>
    /// The shared starting point; its fields name, size and gone are reused by every test.
    /// </summary>
    private static readonly Change Created = Change.CreateNew(Id(1), EntityTypes.Activity, 7, Values(("name", "a"), ("size", 1), ("gone", "x")));

    [Fact]
    public void UpdateKeepsTheOldValuesOfChangedFieldsAndDeleteKeepsTheValues()
    {
        // Compared with Created, name stays the same, size changes, gone disappears and added is
        // new.
        var update = Created.CreateUpdate(Id(2), Values(("name", "a"), ("size", 2), ("added", true)));

        Assert.Equal((ChangeType.Update, EntityTypes.Activity, 7), (update.ChangeType, update.EntityType, update.EntityId));
        // OldValues hold only the fields that differ, with their earlier values. A field that did
        // not exist before, like added, gets null, and the unchanged name is left out.
        Assert.Equal(Values(("added", null), ("gone", "x"), ("size", 1)), update.OldValues);
        Assert.Equal(Values(("name", "a"), ("size", 2), ("added", true)), update.NewValues);
        // The same values in another order make no update: CreateUpdate returns null when nothing
        // differs.
        Assert.Null(Created.CreateUpdate(Id(2), Values(("gone", "x"), ("name", "a"), ("size", 1))));
        var delete = Created.CreateDelete(Id(3));
        Assert.Equal(ChangeType.Delete, delete.ChangeType);
        // A delete records nothing as old and carries the last values forward as NewValues.
        Assert.Empty(delete.OldValues);
        Assert.Equal(Created.NewValues, delete.NewValues);
    }

    [Fact]
    public void UndoReversesEachChangeType()
    {
        var update = Created.CreateUpdate(Id(2), Values(("name", "b"), ("size", 1), ("gone", "x"), ("added", true)));

        var undoCreate = Created.CreateUndo(Id(3));
        var undoUpdate = update.CreateUndo(Id(4));
        var undoDelete = Created.CreateDelete(Id(5)).CreateUndo(Id(6));

        // Each undo inverts the change type: undoing a create deletes, undoing an update updates
        // back, and undoing a delete creates again.
        Assert.Equal([(ChangeType.Delete, true), (ChangeType.Update, true), (ChangeType.Create, true)],
            new[] { undoCreate, undoUpdate, undoDelete }.Select(c => (c.ChangeType, c.IsUndo)));
        // Every undo ends with the created values, so the update's name b and its added field are
        // reverted.
        Assert.All(new[] { undoCreate, undoUpdate, undoDelete }, c => Assert.Equal(Created.NewValues, c.NewValues));
        // The undo of the update lists as old values the fields it changes back, with the values
        // it replaces: added true and name b.
        Assert.Equal(Values(("added", true), ("name", "b")), undoUpdate.OldValues);
    }

    [Fact]
    public void UndoChangesRevertsTheGivenFieldsOfAnUpdate()
    {
        var update = Created.CreateUpdate(Id(2), Values(("name", "b"), ("size", 2), ("gone", "x")));

        // Reverting only name leaves the size change in place, so the result is still an update.
        var partly = update.UndoChanges(["name"])!;

        Assert.Equal(Values(("name", "a"), ("size", 2), ("gone", "x")), partly.NewValues);
        // OldValues shrink to the one remaining difference, size 1.
        Assert.Equal(Values(("size", 1)), partly.OldValues);
        // Reverting every changed field leaves nothing to record, so null is returned.
        Assert.Null(update.UndoChanges(["name", "size"]));
        // Only an update can be partly undone; a create throws.
        Assert.Throws<InvalidOperationException>(() => Created.UndoChanges(["name"]));
    }

    [Fact]
    public void SquashCombinesTwoChangesOfOneEntity()
    {
        var update = Created.CreateUpdate(Id(2), Values(("name", "b"), ("size", 1), ("gone", "x")));
        // secondUpdate changes size from 1 to 3 after update changed name from a to b.
        var secondUpdate = update.CreateUpdate(Id(3), Values(("name", "b"), ("size", 3), ("gone", "x")));
        var delete = update.CreateDelete(Id(3));

        // Each result takes the given id. Its type follows the pair: create then update gives a
        // create, update then update an update, and update then delete a delete.
        var created = Created.SquashWith(Id(9), secondUpdate);
        var updated = update.SquashWith(Id(9), secondUpdate);
        var deleted = update.SquashWith(Id(9), delete);

        Assert.Equal([(Id(9), ChangeType.Create), (Id(9), ChangeType.Update), (Id(9), ChangeType.Delete)],
            new[] { created, updated, deleted }.Select(c => (c.ChangeId, c.ChangeType)));
        Assert.Equal(secondUpdate.NewValues, created.NewValues);
        Assert.Equal(secondUpdate.NewValues, updated.NewValues);
        // The combined update's old values reach back before the first update, so name is a and
        // size is 1. gone is left out because neither update changed it.
        Assert.Equal(Values(("name", "a"), ("size", 1)), updated.OldValues);
        // The squashed delete carries the values from before the first update, not the values of
        // the deleted update.
        Assert.Equal(Created.NewValues, deleted.NewValues);
        // A create followed by a delete cancels out to null.
        Assert.Null(Created.SquashWith(Id(9), delete));
        // Squashing a change with itself returns the same instance.
        Assert.Same(update, update.SquashWith(Id(9), update));
    }

    [Fact]
    public void SquashRefusesOtherEntitiesAndImpossibleOrders()
    {
        var update = Created.CreateUpdate(Id(2), Values(("name", "b")));
        var otherEntity = Change.CreateNew(Id(2), EntityTypes.Activity, 8, Values(("name", "a"))).CreateDelete(Id(3));
        var otherType = Change.CreateNew(Id(2), EntityTypes.Group, 7, Values(("name", "a"))).CreateDelete(Id(3));

        // Changes of another entity id or another entity type cannot be squashed.
        Assert.Throws<ArgumentException>(() => Created.SquashWith(Id(9), otherEntity));
        Assert.Throws<ArgumentException>(() => Created.SquashWith(Id(9), otherType));
        // Orders that cannot happen are refused as well: an update after a delete, or a create
        // after an update.
        Assert.Throws<ArgumentException>(() => Created.CreateDelete(Id(3)).SquashWith(Id(9), update));
        Assert.Throws<ArgumentException>(() => update.SquashWith(Id(9), Created));
        Assert.Throws<ArgumentNullException>(() => update.SquashWith(Id(9), null!));
    }

    private static RandomSequence Id(int sequence) => new(sequence, 0);

    /// <summary>
    /// The null-forgiving value lets tests put null values into expectations such as the OldValues
    /// above.
    /// </summary>
    private static EntityValues Values(params (string Key, object? Value)[] values)
        => new(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value!)));
}
