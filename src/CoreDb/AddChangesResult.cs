/*
 * Counts four kinds of entities; HasChanges is true when any count is above zero.
 */
namespace CyveTor.Db.CoreDb;

public record AddChangesResult(
    int ActivityCount,
    int GroupCount,
    int GroupListCount,
    int FolderCount)
{
    public bool HasChanges => ActivityCount > 0 || GroupCount > 0 || GroupListCount > 0 || FolderCount > 0;
}
