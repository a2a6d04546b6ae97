/*
 * Maps a database kind and a file name to the full path of a SQLite file in a per-user or
 * machine-wide folder, depending on the platform.
 */
namespace CyveTor.Db.DbConnectionProviders.Sqlite;

public static class SqliteDbPath
{
    public static string Get(string database, string fileName)
    {
        if (database.EqualsIgnoringCase("client"))
        {
            // Client files go in local app data on Windows, the application data folder on Linux,
            // and Library/Application Support under the documents folder on macOS; other platforms
            // fall through to the exception.
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblatix", "CyveTor", fileName);
            }
            else if (OperatingSystem.IsLinux())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cyvetor", fileName);
            }
            else if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Application Support", "CyveTor", fileName);
            }
        }
        else if (database.EqualsIgnoringCase("server") && OperatingSystem.IsWindows())
        {
            // Server files exist only on Windows, under the machine-wide application data folder;
            // every other case throws below.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyveTor", "Server", "Data", fileName);
        }

        throw new ArgumentException("Database '" + database + "' not supported.");
    }
}
