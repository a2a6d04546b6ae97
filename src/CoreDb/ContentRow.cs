/*
 * Pairs a content id with its bytes, built from a row's first two columns in order.
 */
namespace CyveTor.Db.CoreDb;

public class ContentRow(int contentId, byte[] content)
{

    public int ContentId { get; } = contentId;
    public byte[] Content { get; } = content;

    public static ContentRow CreateFromRow(object[] row)
        => new(row[0].AsInt32(), row[1].AsByteArray());

}
