/*
 * Immutable pair of positions bounding a range, compared by value.
 */
namespace CyveTor.Db.CoreDb;

public record RandomSequenceRange(RandomSequence From, RandomSequence To)
{
}
