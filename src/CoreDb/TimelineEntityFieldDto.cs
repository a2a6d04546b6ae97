/*
 * Describes one field of an entity type, with an optional referenced type and group.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineEntityFieldDto
{
    public string Name { get; set; }
    public string ReferencedEntityTypeName { get; set; }
    public string GroupName { get; set; }
}
