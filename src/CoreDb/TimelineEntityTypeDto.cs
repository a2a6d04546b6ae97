/*
 * Describes an entity type by its name, its key field and its fields.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineEntityTypeDto
{
    public string Name { get; set; }
    public string KeyFieldName { get; set; }
    public TimelineEntityFieldDto[] Fields { get; set; }
}
