/*
 * Timeline schema: its type descriptor and the entity types it defines.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineSchemaDto
{
    public TimelineSchemaTypeDto Type { get; set; }
    public TimelineEntityTypeDto[] EntityTypes { get; set; }
}
