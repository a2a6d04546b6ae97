/*
 * Describes one table column by name, .NET type and nullability, all fixed at construction.
 */
namespace CyveTor.Db;

public class TableColumn
{
    public string Name { get; }
    public Type DotNetType { get; }
    public bool Nullable { get; }

    public TableColumn(string name, Type dotnetType, bool nullable)
    {
        Name = name;
        DotNetType = dotnetType;
        Nullable = nullable;
    }
}
