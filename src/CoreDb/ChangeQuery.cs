/*
 * Carries a change-log key plus optional filters, each left null when not applied.
 */
namespace CyveTor.Db.CoreDb;

public record ChangeQuery(
    string ChangeLogKey,
    string? EntityType,
    ChangeType? ChangeType,
    int? EntityId,
    RandomSequence? ChangeId,
    int? FromSequence,
    int? ToSequence,
    string? FieldName,
    string? FieldValue,
    int? ContentId)
{

    /// <summary>
    /// Sets only the key and leaves every filter null.
    /// </summary>
    public static ChangeQuery Create(string changeLogKey)
        => new(changeLogKey, default, default, default, default, default, default, default, default, default);

}
