/*
 * Classifies table names, by case-insensitive exact name or prefix, into table types. Only six
 * recognized kinds are kept; index and unknown tables are dropped. AssertSourceDatabase requires
 * exactly one registry, sequence and document table. It checks that their registry versions and a
 * fixed "Timeline" entry are version 1.0, and can also reject when a recorded lock belongs to a
 * running process. AssertTargetDatabase instead requires that none of the six kinds exist.
 */
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Database;

public class TableList
{
    public TableList(string[] tableNames)
    {
        // ToDictionary throws ArgumentException if the same table name appears twice in
        // tableNames.
        _tableNamesWithTypes = tableNames.Select(x => new KeyValuePair<string, TableType>(x, GetTableTypeByName(x)))
            .Where(kv =>
                kv.Value.IsAnyOf(
                    TableType.Registry,
                    TableType.Sequence,
                    TableType.Document,
                    TableType.ChangeLogChange,
                    TableType.ChangeLogContent,
                    TableType.ChangeLogEntitySourceMap))
            .ToDictionary();
    }

    public int Count => _tableNamesWithTypes.Count;

    private readonly Dictionary<string, TableType> _tableNamesWithTypes;

    public void AssertSourceDatabase(DatabaseRegistryEntry[] databaseRegistryEntries, bool assertLock)
    {
        var registryTableName = AssertTable(TableType.Registry);
        var sequenceTableName = AssertTable(TableType.Sequence);
        var documentTableName = AssertTable(TableType.Document);
        // Versions and locks are also checked under this fixed name, which is not looked up among
        // the tables.
        var timelineDbName = "Timeline";

        AssertRegistryVersion(timelineDbName);
        AssertRegistryVersion(documentTableName);
        AssertRegistryVersion(sequenceTableName);

        if (assertLock)
        {
            AssertLock(timelineDbName);
            AssertLock(documentTableName);
            AssertLock(sequenceTableName);
        }

        void AssertRegistryVersion(string databaseName)
        {
            var registryVersion = GetLatestVersion().Version;
            // Only major and minor are compared, so 1.0.5 passes and 1.1 throws.
            if (new Version(registryVersion.Major, registryVersion.Minor) != new Version(1, 0))
                throw new NotSupportedException($"Unsupported database table version {registryVersion}.");

            DatabaseVersionRow GetLatestVersion()
            {
                return databaseRegistryEntries.GetLatestVersion(databaseName);
            }
        }

        void AssertLock(string databaseName)
        {
            var databaseLock = GetDatabaseLock();

            // A lock whose process is no longer running is ignored.
            if (databaseLock != null && IsProcessRunning(databaseLock.ProcessId))
                throw new InvalidOperationException($"Database in use by {databaseLock.ProcessName}.");

            bool IsProcessRunning(int processId)
            {
                // Ids already found not running are remembered, and later lookups of them return
                // false without querying the system.
                if (_checkedProcessIds.Contains(processId)) return false;

                try
                {
                    // GetProcessById throws ArgumentException when no process has that id.
                    System.Diagnostics.Process.GetProcessById(processId);
                    return true;
                }
                catch (ArgumentException)
                {
                    _checkedProcessIds.Add(processId);
                    return false;
                }
            }

            DatabaseLockDto? GetDatabaseLock()
            {
                return databaseRegistryEntries.GetDatabaseLock(databaseName);
            }
        }

        string AssertTable(TableType type)
        {
            // Single throws when there are zero or several tables of the type.
            return GetOfType(type).Single();
        }
    }

    public void AssertTargetDatabase()
    {
        AssertTable(TableType.Registry);
        AssertTable(TableType.Sequence);
        AssertTable(TableType.Document);
        AssertTable(TableType.ChangeLogEntitySourceMap);
        AssertTable(TableType.ChangeLogChange);
        AssertTable(TableType.ChangeLogContent);

        void AssertTable(TableType type)
        {
            // Any existing table of one of these kinds fails the check.
            if (GetOfType(type).Any())
                throw new InvalidOperationException("Target database is not empty.");
        }
    }

    public string[] GetOfType(TableType type)
    {
        return _tableNamesWithTypes.Where(kv => kv.Value == type)
            .Select(kv => kv.Key)
            .ToArray();
    }

    private TableType GetTableTypeByName(string tableName)
    {
        // Exact names are matched first; the prefixes are then tried in order, and anything else
        // is Unknown.
        switch (tableName.ToLower())
        {
            case "registry":
                return TableType.Registry;
            case "document":
                return TableType.Document;
            case "sequence":
                return TableType.Sequence;
        }

        if (IsChangeLogChangeTable())
            return TableType.ChangeLogChange;

        if (IsChangeLogContentTable())
            return TableType.ChangeLogContent;

        if (IsChangeLogEntitySourceMapTable())
            return TableType.ChangeLogEntitySourceMap;

        if (IsChangeLogIndexTable())
            return TableType.ChangeLogIndex;

        return TableType.Unknown;

        bool IsChangeLogChangeTable() => tableName.StartsWith("cl_ch_", StringComparison.OrdinalIgnoreCase);

        bool IsChangeLogContentTable() => tableName.StartsWith("cl_co_", StringComparison.OrdinalIgnoreCase);

        bool IsChangeLogEntitySourceMapTable() => tableName.StartsWith("cl_sm_", StringComparison.OrdinalIgnoreCase);

        bool IsChangeLogIndexTable() => tableName.StartsWith("cli_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This list is static, so it is shared by every TableList instance for the life of the
    /// process.
    /// </summary>
    private static List<int> _checkedProcessIds = new List<int>();
}
