/*
 * Stored form of a change log record, which also carries lock, timestamp and garbage-collection
 * fields. Only the key, size, entity id, start point and committed range go into the ChangeLog it
 * builds.
 */
namespace CyveTor.Db.CoreDb;

public class ChangeLogDto
{
    public string ChangeLogKey { get; set; } = null!;
    public string ContinuesFrom { get; set; } = null!;
    public RandomSequenceRangeDto? CommitedRange { get; set; }
    public int EntityId { get; set; }
    public string? LastGarbageCollectedChangeId { get; set; }
    public int ContentSize { get; set; }
    public string Timestamp { get; set; } = null!;
    public DateTime UpdatedUtcTime { get; set; }
    public string? ChangeLogLockKey { get; set; }
    public DateTime? ChangeLogLockedUtcTime { get; set; }

    public ChangeLog CreateChangeLog()
    {
        // A missing CommitedRange yields a null range, so LastChangeId falls back to
        // ContinuesFrom.
        return new ChangeLog(ChangeLogKey, ContentSize, EntityId, RandomSequence.Parse(ContinuesFrom),
            CommitedRange?.CreateRandomSequenceRange()!);
    }
}
