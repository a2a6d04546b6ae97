/*
 * Kinds of table, with Unknown as the default zero value.
 */
namespace CyveTor.Db.Database;

public enum TableType
{
    Unknown,
    ChangeLogChange,
    ChangeLogContent,
    ChangeLogEntitySourceMap,
    ChangeLogIndex,
    Registry,
    Document,
    Sequence
}
