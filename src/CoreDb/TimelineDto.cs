/*
 * Stored description of a timeline. It holds the timeline's keys, environment, owner and name, its
 * schema, and its public, private and undo change logs, plus the update protocol and timestamp.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineDto
{
    public string TimelineKey { get; set; }
    public string PublishKey { get; set; }
    public string SingleInstanceKey { get; set; }
    public string EnvironmentId { get; set; }
    public int OwnerId { get; set; }
    public string Name { get; set; }

    public TimelineSchemaDto Schema { get; set; }

    public TimelineChangeLogDto PublicChangeLog { get; set; }

    public TimelineChangeLogDto PrivateChangeLog { get; set; }

    public TimelineChangeLogDto[] UndoChangeLogs { get; set; }

    /// <summary>
    /// Held as an array of pairs rather than a dictionary; each pair maps a string key to a
    /// DateTime.
    /// </summary>
    public KeyValuePairDto<string, DateTime>[] UndoChangeLogUnusedUtcTimes { get; set; }

    public string UpdateProtocol { get; set; }

    public string Timestamp { get; set; }
}
