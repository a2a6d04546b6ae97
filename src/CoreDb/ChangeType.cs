/*
 * Byte-backed codes for whether a change creates, updates or deletes something.
 */
namespace CyveTor.Db.CoreDb;

public enum ChangeType : byte
{
    Create = 1,
    Update = 2,
    Delete = 3
}
