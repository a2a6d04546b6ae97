/*
 * Searches an array of registry entries for one database by key prefix. It returns either the
 * highest version row or the lock record parsed from its JSON value.
 */
using System;
using Newtonsoft.Json;
using System.Linq;

namespace CyveTor.Db.CoreDb
{
    public static class DatabaseRegistryEntryArrayExtensions
    {
        public static DatabaseVersionRow GetLatestVersion(this DatabaseRegistryEntry[] entries, string databaseName)
        {
            // The prefix match ignores case, and keys that are not version keys drop out as null.
            // Versions compare numerically, so 1.10 ranks above 1.9.
            return entries
                .Where(x => x.Key.StartsWith("Database/" + databaseName + "/", StringComparison.OrdinalIgnoreCase))
                .Select(DatabaseRegistryEntry.CreateVersionRow)
                .Where(x => x != null)
                .OrderByDescending(x => x.Version)
                .FirstOrDefault();
        }
        
        public static DatabaseLockDto GetDatabaseLock(this DatabaseRegistryEntry[] entries, string databaseName)
        {
            // SingleOrDefault throws if more than one key starts with the lock prefix. A missing
            // entry or a null value gives null.
            var registryEntry = entries.SingleOrDefault(x => x.Key.StartsWith("Database/" + databaseName + "/Lock", StringComparison.OrdinalIgnoreCase));
            if (registryEntry?.Value != null)
            {
                return JsonConvert.DeserializeObject<DatabaseLockDto>(registryEntry.Value);
            }

            return null;
        }
    }
}
