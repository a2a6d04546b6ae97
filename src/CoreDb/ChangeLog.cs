/*
 * Describes one change log; LastChangeId is the end of the committed range, or ContinuesFrom when
 * nothing is committed.
 */
namespace CyveTor.Db.CoreDb;

public record ChangeLog(
    string ChangeLogKey,
    int ContentSize,
    int EntityId,
    RandomSequence ContinuesFrom,
    RandomSequenceRange CommitedRange
)
{
    public RandomSequence LastChangeId => CommitedRange == null ? ContinuesFrom : CommitedRange.To;
}
