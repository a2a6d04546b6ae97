/*
 * Chooses and builds a database connection provider for SQLite, SQL Server or PostgreSQL from
 * command-line style arguments. A named db preset replaces the given provider, path and connection
 * string via GetDefaultDbSettings, and for the server presets those values come from a JSON
 * settings file read by GetServerSettingsFromFile. When there is no preset, path or connection
 * string and the provider is not SQLite, the connection string is asked for on the console and
 * kept in a static field so later calls in the same process reuse it.
 */
using CyveTor.Db.DbConnectionProviders.MsSql;
using CyveTor.Db.DbConnectionProviders.PostgreSql;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using Newtonsoft.Json;

namespace CyveTor.Db.DbConnectionProviders;

public static class DbConnectionProvider
{
    /// <summary>
    /// Combined with a per-platform folder by SqliteDbPath; the reports name is chosen for the
    /// client-reports and server-reports presets.
    /// </summary>
    private const string CoreDbFileName = "CyveTorCore.db";
    private const string ReportsDbFileName = "CyveTorReports.db";

    /// <summary>
    /// Holds the console answer so the prompt appears at most once per process; nothing clears it,
    /// so later calls get the first answer.
    /// </summary>
    private static string? _inputConnectionString;

    public static IDbConnectionProvider Get(string? db, string? provider, string? databasePath, string? password, string? connectionString)
    {
        // A null or empty provider counts as SQLite, so calling Get with no provider builds a
        // SQLite provider.
        bool isSqliteProvider = string.IsNullOrEmpty(provider) || provider.EqualsIgnoringCase("sqlite");

        // Use defaults from db parameter. The database defined in db overrides databasePath and connectionString.
        if (db is not null)
        {
            (provider, databasePath, connectionString) = GetDefaultDbSettings(db);
            // Recomputed because the preset may have replaced the provider, e.g. a server settings
            // file naming postgresql.
            isSqliteProvider = string.IsNullOrEmpty(provider) || provider.EqualsIgnoringCase("sqlite");
        }
        // If db is not defined, databasePath is null and it's not sqlite, read connectionString from input.
        else if (!isSqliteProvider && string.IsNullOrEmpty(databasePath) && string.IsNullOrEmpty(connectionString))
        {
            if (_inputConnectionString is null)
            {
                System.Console.Write("Connection string: ");
                _inputConnectionString = System.Console.ReadLine();
                if (string.IsNullOrEmpty(_inputConnectionString))
                {
                    // An empty console line stops here instead of building a provider with no
                    // connection string.
                    throw new InvalidOperationException("Connection string is required");
                }
            }
            connectionString = _inputConnectionString;
        }

        if (isSqliteProvider)
        {
            return new SqliteDbConnectionProvider(databasePath, password, connectionString);
        }
        else if (provider.EqualsIgnoringCase("mssql"))
        {
            return new MsSqlDbConnectionProvider(connectionString!);
        }
        else if (provider.EqualsIgnoringCase("postgresql"))
        {
            return new PostgreSqlDbConnectionProvider(connectionString!);
        }
        else
        {
            // Provider names are compared without case, so MsSql or POSTGRESQL match; any other
            // name ends here.
            throw new ArgumentException("Invalid provider: " + provider, nameof(provider));
        }
    }
    /// <summary>
    /// Maps a preset name, compared without case, to a provider, path and connection string; both
    /// client presets are SQLite files in the client folder.
    /// </summary>
    private static (string? provider, string? databasePath, string? connectionString) GetDefaultDbSettings(string db)
    {
        if (db.EqualsIgnoringCase("client"))
        {
            return ("sqlite", SqliteDbPath.Get("client", CoreDbFileName), null);
        }
        else if (db.EqualsIgnoringCase("client-reports"))
        {
            return ("sqlite", SqliteDbPath.Get("client", ReportsDbFileName), null);
        }
        else if (db.EqualsIgnoringCase("server") || db.EqualsIgnoringCase("server-reports"))
        {
            // Both server presets share one lookup; only the reportsDb flag differs.
            return GetServerSettingsFromFile(reportsDb: db.EqualsIgnoringCase("server-reports"));
        }
        else
        {
            throw new ArgumentException("Invalid db: " + db);
        }
    }

    private static (string? provider, string? databasePath, string? connectionString) GetServerSettingsFromFile(bool reportsDb)
    {
        // The settings file sits under the machine-wide application data folder, and this preset
        // is refused on other platforms.
        if (!OperatingSystem.IsWindows())
            throw new ArgumentException("-db server parameter is supported only on Windows");

        string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyveTor", "Server", "CyveTorServerSettings.json");

        string? provider = null;
        string? connectionString = null;

        if (File.Exists(settingsPath))
        {
            var settingsJson = JsonConvert.DeserializeObject<CyveTorSettings>(File.ReadAllText(settingsPath));
            // Null-conditional chains let a missing section in the file leave the value null
            // instead of throwing.
            provider = settingsJson?.Database?.Provider;
            connectionString = settingsJson?.Database?.ConnectionString;

            // Each reporting value overrides the main value only when present, so a file with only
            // Reporting.Database.ConnectionString keeps the main provider.
            if (reportsDb)
            {
                provider = settingsJson?.Reporting?.Database?.Provider ?? provider;
                connectionString = settingsJson?.Reporting?.Database?.ConnectionString ?? connectionString;
            }
        }

        // With no file or no provider named, SQLite is assumed. Example: provider postgresql
        // without a connection string throws below, while no provider and no connection string
        // falls back to the server SQLite file.
        var providerResolved = provider ?? "sqlite";
        if (connectionString is not null)
        {
            return (providerResolved, null, connectionString);
        }
        else if (!providerResolved.EqualsIgnoringCase("sqlite"))
        {
            throw new InvalidOperationException("Connection string not found in settings file '" + settingsPath + "'.");
        }
        else
        {
            return (providerResolved, SqliteDbPath.Get("server", reportsDb ? ReportsDbFileName : CoreDbFileName), null);
        }
    }

    /// <summary>
    /// Shapes the settings JSON is read into; Newtonsoft matches these property names to the file's
    /// keys without regard to case.
    /// </summary>
    private record CyveTorSettings(CyveTorSettingsDatabase? Database, CyveTorSettingsReporting? Reporting);

    private record CyveTorSettingsReporting(CyveTorSettingsDatabase? Database);

    private record CyveTorSettingsDatabase(string? Provider, string? ConnectionString);
}
