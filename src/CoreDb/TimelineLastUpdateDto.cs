/*
 * Records when a timeline was last updated, along with string environment values.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineLastUpdateDto
{
    public string TimelineKey { get; set; }
    public Dictionary<string, string> Environment { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
}
