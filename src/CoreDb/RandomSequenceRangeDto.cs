/*
 * String form of a sequence range. Building the range throws on a malformed bound and keeps a null
 * bound as null.
 */
namespace CyveTor.Db.CoreDb;

public class RandomSequenceRangeDto
{
    public string From { get; set; }
    public string To { get; set; }

    public RandomSequenceRange CreateRandomSequenceRange()
    {
        return new RandomSequenceRange(
            RandomSequence.Parse(From),
            RandomSequence.Parse(To)
        );
    }
}
