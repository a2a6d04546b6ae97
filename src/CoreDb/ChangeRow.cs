/*
 * Pairs a last sequence with a content id, read by position from a row's first two columns.
 */
namespace CyveTor.Db.CoreDb;

public class ChangeRow(int lastSequence, int contentId)
{

    public int LastSequence { get; } = lastSequence;
    public int ContentId { get; } = contentId;

    public static ChangeRow CreateFromRow(object[] row)
        => new(row[0].AsInt32(), row[1].AsInt32());

}
