// Appends one Create change of an activity per name to the change log 'example' and prints the whole log.
// Options: -db, -provider, -databasePath, -password, -connectionString; the other arguments are activity names.
using System.Data;
using CyveTor.Db;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using Microsoft.Data.Sqlite;

// Parses the command line into options and activity names, then opens a connection from the chosen
// provider. For SQLite, the database file is created first when it is missing. Inside one
// transaction, the tables and the change log document are created only if the database has no
// tables. Then one change per name is appended and the transaction is committed. The log is read
// back afterwards on the same connection, outside any transaction.
const string ChangeLogKey = "example";

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var names = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    // A dash argument takes the next argument as its value only when one follows, so "-db x a"
    // gives option db=x and name a, while a trailing "-z" becomes a name; a repeated option keeps
    // its last value.
    if (args[i].StartsWith('-') && i + 1 < args.Length)
        options[args[i][1..]] = args[++i];
    else
        names.Add(args[i]);
}
string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;

var provider = DbConnectionProvider.Get(Option("db"), Option("provider"), Option("databasePath"), Option("password"), Option("connectionString"));
if (provider is SqliteDbConnectionProvider)
{
    var path = new SqliteConnectionStringBuilder(provider.ConnectionString).DataSource;
    // Only a missing file is created, along with its directory, so an existing database is never
    // replaced.
    if (!File.Exists(path))
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await SqliteDatabase.CreateEmptyDatabaseAsync(path, Option("password"), default);
    }
}

using var connection = await provider.OpenAsync(default);
using (var transaction = await connection.BeginTransactionAsync())
{
    // The schema is built only when no table exists at all.
    if (new TableList(((ITableListReader)provider).ReadTableList(transaction)).Count == 0)
    {
        var target = (IDbMigrationTargetProvider)provider;
        foreach (var script in new[]
        {
            target.CreateRegistryTableScript("Registry", out _),
            target.CreateSequenceTableScript("Sequence", out _),
            target.CreateDocumentTableScript("Document", out _),
            target.CreateChangeLogChangeTableScript("Cl_Ch_" + ChangeLogKey, out _),
            target.CreateChangeLogContentTableScript("Cl_Co_" + ChangeLogKey, out _),
        })
        {
            await transaction.ExecuteScriptAsync(script, ignoreErrors: false, default);
        }

        // Seeds the change log document that GetChangeLog reads below.
        await transaction.ExecuteNonQueryAsync(
            "insert into Document (DocumentType, Id, UpdatedUtcTime, Timestamp, Content) values ('ChangeLog', @Id, @UpdatedUtcTime, '1,0', '{\"contentSize\":100}')",
            [DbQueryParameter.Create("Id", ChangeLogKey), DbQueryParameter.Create("UpdatedUtcTime", DateTime.UtcNow, DbType.DateTime2)],
            default);
    }

    var queryable = transaction.AsQueryable();
    var changeLog = queryable.GetChangeLog(ChangeLogKey, default)!.CreateChangeLog();
    var changeId = changeLog.LastChangeId;
    var entityId = changeLog.EntityId;
    // Select is lazy, and ToArray runs it once, so changeId and entityId advance exactly once per
    // name, in argument order.
    var changes = names.Select(name =>
    {
        changeId = changeId.Next();
        return Change.CreateNew(changeId, EntityTypes.Activity, ++entityId, new EntityValues(new KeyValuePair<string, object>("name", name)));
    }).ToArray();

    await queryable.AddChangesAsync(changeLog, changes, default);
    await transaction.CommitAsync();
}

foreach (var change in connection.AsQueryable().GetChanges(ChangeQuery.Create(ChangeLogKey), default))
{
    Console.WriteLine(change);
}
