/*
 * Records one change to an entity, identified by entity type and id. NewValues holds the full
 * values, and OldValues holds the prior values of the changed fields when the change is an update.
 * Factory methods derive follow-on changes: updates, deletes, undos that invert the type and keep
 * the original creation time, partial field reverts, and squashes that merge two successive
 * changes on one entity. Several of these paths return null instead of a change when nothing is
 * left to record.
 */
namespace CyveTor.Db.CoreDb;

public class Change
{
    public RandomSequence ChangeId { get; }
    public ChangeType ChangeType { get; private set; }
    public string EntityType { get; private set; }
    public int EntityId { get; private set; }
    /// <summary>
    /// OldValues is empty for creates and deletes built here; for updates it holds the diff against
    /// the previous state.
    /// </summary>
    public EntityValues OldValues { get; private set; }
    /// <summary>
    /// For a delete, this holds the values the entity had, so an undo can recreate it.
    /// </summary>
    public EntityValues NewValues { get; private set; }
    public bool IsUndo { get; }
    public DateTime CreatedUtcTime { get; private set; }

    public Change(
        RandomSequence changeId,
        ChangeType changeType,
        string entityType,
        int entityId,
        EntityValues oldValues,
        EntityValues newValues,
        bool isUndo,
        DateTime createdUtcTime)
    {
        if (entityType == null)
            throw new ArgumentNullException("entityType");

        if (changeId == null)
            throw new ArgumentNullException("changeId");

        if (oldValues == null)
            throw new ArgumentNullException("oldValues");

        if (newValues == null)
            throw new ArgumentNullException("newValues");

        ChangeId = changeId;
        ChangeType = changeType;
        EntityType = entityType;
        EntityId = entityId;
        OldValues = oldValues;
        NewValues = newValues;
        IsUndo = isUndo;
        CreatedUtcTime = createdUtcTime;
    }

    public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues)
    {
        return new Change(
            changeId,
            ChangeType.Create,
            entityType,
            entityId,
            EntityValues.Empty,
            newValues,
            false,
            DateTime.UtcNow);
    }

    public Change CreateUpdate(RandomSequence newChangeId, EntityValues newValues)
    {
        return CreateUpdate(() => newChangeId, newValues);
    }

    /// <summary>
    /// The id factory is called only when a non-empty diff exists, so a no-op update consumes no id
    /// and returns null despite the non-nullable return type.
    /// </summary>
    public Change CreateUpdate(Func<RandomSequence> newChangeId, EntityValues newValues)
    {
        var valuesDiff = this.NewValues.GetDiffFrom(newValues);

        if (valuesDiff.IsEmpty)
            return null!;

        return new Change(
            newChangeId(),
            ChangeType.Update,
            EntityType,
            EntityId,
            valuesDiff,
            newValues,
            IsUndo,
            DateTime.UtcNow);
    }

    public Change CreateDelete(RandomSequence newChangeId)
    {
        return new Change(
            newChangeId,
            ChangeType.Delete,
            EntityType,
            EntityId,
            EntityValues.Empty,
            this.NewValues,
            this.IsUndo,
            DateTime.UtcNow);
    }

    /// <summary>
    /// Every undo keeps this change's CreatedUtcTime instead of the current time.
    /// </summary>
    public Change CreateUndo(RandomSequence newChangeId)
    {
        if (ChangeType == ChangeType.Create)
        {
            return new Change(
                newChangeId,
                ChangeType.Delete,
                EntityType,
                EntityId,
                EntityValues.Empty,
                NewValues,
                true,
                this.CreatedUtcTime);
        }

        if (ChangeType == ChangeType.Update)
        {
            // Overlays OldValues onto NewValues and applies RemoveNullValues to get the earlier
            // state. The diff of that state from the current NewValues becomes the undo's
            // OldValues.
            var newValues = NewValues.AddOrReplaceWith(OldValues).RemoveNullValues();
            var newDiffValues = NewValues.GetDiffFrom(newValues);

            return new Change(
                newChangeId,
                ChangeType.Update,
                EntityType,
                EntityId,
                newDiffValues,
                newValues,
                true,
                this.CreatedUtcTime);
        }

        if (ChangeType == ChangeType.Delete)
        {
            return new Change(
                newChangeId,
                ChangeType.Create,
                EntityType,
                EntityId,
                EntityValues.Empty,
                NewValues,
                true,
                this.CreatedUtcTime);
        }

        // Reached only for a ChangeType other than Create, Update or Delete.
        throw new InvalidOperationException("Unknown change type");
    }

    public override string ToString()
    {
        return
            $"Change (ChangeId: {ChangeId}, ChangeType: {ChangeType}, EntityType: {EntityType}, EntityId: {EntityId}, OldValues: {OldValues}, NewValues: {NewValues}, CreatedUtcTime: {CreatedUtcTime})";
    }

    /// <summary>
    /// Example: OldValues {a:1, b:2}, NewValues {a:5, b:6, c:7} and fields [a] give NewValues {a:1,
    /// b:6, c:7} and OldValues {b:2}. If no old field remains, the result is null. The ChangeId is
    /// kept.
    /// </summary>
    public Change? UndoChanges(IEnumerable<string> fieldNames)
    {
        if (ChangeType != ChangeType.Update)
            throw new InvalidOperationException("Cannot undo changes on change type " + ChangeType.ToString());

        var fieldIdSet = fieldNames.ToHashSet();

        var newValues = new EntityValues(NewValues.Select(kv =>
        {
            return new KeyValuePair<string, object>(
                kv.Key,
                fieldIdSet.Contains(kv.Key) && OldValues.ContainsKey(kv.Key) ? OldValues[kv.Key] : NewValues[kv.Key]);
        }));

        var oldValues = new EntityValues(OldValues.Where(kv => !fieldIdSet.Contains(kv.Key)));

        if (oldValues.IsEmpty)
            return null;

        return new Change(
            ChangeId,
            ChangeType,
            EntityType,
            EntityId,
            oldValues,
            newValues,
            IsUndo,
            CreatedUtcTime);
    }

    /// <summary>
    /// The argument must be the later change on the same entity. Passing the same instance returns
    /// it unchanged.
    /// </summary>
    public Change SquashWith(RandomSequence changeId, Change change)
    {
        if (change == null)
            throw new ArgumentNullException("change");

        if (change == this)
            return change;

        if (change.EntityId != this.EntityId)
            throw new ArgumentException($"Change has invalid EntityId. Expected {EntityId}, but was {change.EntityId}");

        if (change.EntityType != this.EntityType)
            throw new ArgumentException(
                $"Change has invalid entity type. Expected '{EntityType}', but was '{change.EntityType}'");

        if (this.ChangeType == ChangeType.Delete)
            throw new ArgumentException($"Cannot squash change of change type '{this.ChangeType}'.");

        if (change.ChangeType == ChangeType.Create)
            throw new ArgumentException($"Cannot squash with change of change type '{change.ChangeType}'.");

        if (this.ChangeType == ChangeType.Create)
        {
            // A create followed by an update becomes one create with the latest values. A create
            // followed by a delete leaves nothing, so the result is null.
            if (change.ChangeType != ChangeType.Delete)
            {
                return CreateNew(changeId, EntityType, EntityId, change.NewValues);
            }

            return null!;
        }

        // Rebuilds the state before this update as a create. Its zero id never escapes, because
        // the result takes changeId. If the net update is empty, CreateUpdate returns null.
        var thisChange = CreateNew(
            RandomSequence.Zero,
            EntityType,
            EntityId,
            NewValues.AddOrReplaceWith(OldValues).RemoveNullValues());

        if (change.ChangeType != ChangeType.Delete)
        {
            return thisChange.CreateUpdate(changeId, change.NewValues);
        }

        return thisChange.CreateDelete(changeId);
    }
}
