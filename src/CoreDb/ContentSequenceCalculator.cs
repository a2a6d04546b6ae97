/*
 * Splits 1-based sequence numbers into fixed blocks of contentSize and finds each block's bounds.
 */
namespace CyveTor.Db.CoreDb;

public class ContentSequenceCalculator(int contentSize)
{
    private readonly int _contentSize = contentSize;

    /// <summary>
    /// With size 100, sequences 1 to 100 give index 0 and 101 gives 1.
    /// </summary>
    public int GetContentIndexBySequence(int sequence)
        => (sequence - 1) / _contentSize;

    public int GetFirstContentSequenceFromIndex(int sequenceContentIndex)
        => sequenceContentIndex * _contentSize + 1;

    public int GetLastContentSequenceFromIndex(int sequenceContentIndex)
        => (sequenceContentIndex + 1) * _contentSize;

    public int GetLastContentSequence(int sequence, int lastCommitedSequence)
    {
        var sequenceContentIndex = GetContentIndexBySequence(sequence);

        // A commit that ends mid-block caps its block: with size 100 and 250 committed, 230
        // returns 230 while 130 returns 200.
        if (!IsLastSequence(lastCommitedSequence) && sequenceContentIndex >= GetContentIndexBySequence(lastCommitedSequence))
            return sequence;

        return GetLastContentSequenceFromIndex(sequenceContentIndex);
    }

    public bool IsLastSequence(int sequence)
        => sequence % _contentSize == 0;
}
