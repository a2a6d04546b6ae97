/*
 * Named, versioned schema type that can chain to a base type.
 */
namespace CyveTor.Db.CoreDb;

public class TimelineSchemaTypeDto
{
    public TimelineSchemaTypeDto BaseType { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
}
