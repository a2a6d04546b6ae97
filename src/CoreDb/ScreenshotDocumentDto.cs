/*
 * Carries one screenshot record for a user and environment. It builds and splits the
 * "userId/environmentId" key that identifies such a record.
 */
namespace CyveTor.Db.CoreDb;

public class ScreenshotDocumentDto
{
    public string UserId { get; set; }
    public string EnvironmentId { get; set; }
    public string StorageId { get; set; }
    public long Sequence { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public static string CreateComputedId(string userId, string environmentId)
    {
        return $"{userId}/{environmentId}";
    }

    public static string GetEnvironmentIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 1);
    }

    public static string GetUserIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 0);
    }

    /// <summary>
    /// Splits on every slash, so "u1/e1" gives u1 at index 0 and e1 at index 1. A key with no slash
    /// throws IndexOutOfRangeException for index 1.
    /// </summary>
    private static string GetValueFromComputedId(string computedId, int index)
    {
        return computedId.Split('/')[index];
    }

    public string Timestamp { get; set; }
}
