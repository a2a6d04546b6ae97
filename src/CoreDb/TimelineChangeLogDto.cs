/*
 * Refers to one change log of a timeline by its key.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineChangeLogDto
{
    public string ChangeLogKey { get; set; }
}
