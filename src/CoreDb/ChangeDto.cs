/*
 * Flat, serializable form of a Change, with the id as a formatted string and the type as an
 * integer. CreateChange parses and casts them back.
 */
namespace CyveTor.Db.CoreDb;

public class ChangeDto
{
    public string? ChangeId { get; set; }
    public int ChangeType { get; set; }
    public string EntityType { get; set; } = null!;
    public int EntityId { get; set; }
    public EntityValues OldValues { get; set; } = null!;
    public EntityValues NewValues { get; set; } = null!;
    public DateTime CreatedUtcTime { get; set; }

    public Change CreateChange()
    {
        // IsUndo is not stored, so every restored change has IsUndo false. ChangeId must hold a
        // parseable value.
        return new Change(RandomSequence.Parse(ChangeId!), (ChangeType)ChangeType, EntityType, EntityId, OldValues,
            NewValues, false, CreatedUtcTime);
    }

    public static ChangeDto? CreateFrom(Change change)
    {
        // A null change gives a null DTO rather than throwing.
        if (change == null)
            return null;

        return new ChangeDto
        {
            ChangeId = change.ChangeId?.Format(),
            ChangeType = (int)change.ChangeType,
            EntityType = change.EntityType,
            EntityId = change.EntityId,
            OldValues = change.OldValues,
            NewValues = change.NewValues,
            CreatedUtcTime = change.CreatedUtcTime
        };
    }
}
