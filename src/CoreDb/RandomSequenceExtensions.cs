/*
 * Advances a position by one with a fresh random tag, starting at 1 when there is none.
 */
namespace CyveTor.Db.CoreDb;

public static class RandomSequenceExtensions
{
    public static RandomSequence Next(this RandomSequence current)
    {
        if (current != null)
        {
            return new RandomSequence(current.Sequence + 1);
        }

        return RandomSequence.CreateNew();
    }
}
