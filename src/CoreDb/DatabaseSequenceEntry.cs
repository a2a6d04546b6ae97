/*
 * Holds a name/value pair from a sequence row, taking the name from column 0 and the value from
 * column 1.
 */
namespace CyveTor.Db.CoreDb
{
    public class DatabaseSequenceEntry
    {
        public DatabaseSequenceEntry(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        public static DatabaseSequenceEntry CreateFromRow(object[] row)
        {
            return new DatabaseSequenceEntry(
                row[0].AsString(),
                row[1].AsString());
        }
    }
}
