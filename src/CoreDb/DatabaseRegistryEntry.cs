/*
 * Represents one registry row (key, value, timestamp and update time). It turns keys shaped like
 * Database/{name}/Version/{version} into DatabaseVersionRow objects. CreateVersionRow returns null
 * for any key that does not have this shape.
 */
using System;

namespace CyveTor.Db.CoreDb
{
    public class DatabaseRegistryEntry
    {
        private const string DatabaseKeyPrefixPart = "Database";
        private const string DatabaseKeyVersionPart = "Version";

        public DatabaseRegistryEntry(string key, string value, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            Key = key;
            Value = value;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Key { get; }
        public string Value { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// Columns are read by position: key, value, timestamp, then update time. Column 2 must
        /// parse as a RandomSequence.
        /// </summary>
        public static DatabaseRegistryEntry CreateFromRow(object[] row)
        {
            return new DatabaseRegistryEntry(
                row[0].AsString(),
                row[1].AsString(),
                RandomSequence.Parse(row[2].AsString()),
                row[3].AsUtcDateTime());
        }

        public static DatabaseVersionRow CreateVersionRow(DatabaseRegistryEntry registryEntry)
        {
            if (!TryParseDatabaseVersionKey(registryEntry.Key, out string databaseName, out Version version))
            {
                return null;
            }

            // A two-part key such as "Database/Main" parses successfully but carries no version,
            // so it gives null here.
            if (version == null)
            {
                return null;
            }

            return new DatabaseVersionRow(
                databaseName,
                version,
                registryEntry.Value,
                registryEntry.Timestamp,
                registryEntry.UpdatedUtcTime);
        }

        private static bool TryParseDatabaseVersionKey(string key, out string databaseName, out Version version)
        {
            databaseName = null;
            version = null;
            // Empty segments are dropped, so "Database//Main/Version/1.2" still splits into four
            // parts.
            var parts = key.Split([ '/' ], StringSplitOptions.RemoveEmptyEntries);
            if (!parts.Length.IsAnyOf(2, 4))
            {
                return false;
            }

            if (parts[0] != DatabaseKeyPrefixPart)
            {
                return false;
            }

            if (parts.Length == 4)
            {
                if (parts[2] != DatabaseKeyVersionPart)
                {
                    return false;
                }

                // Version.TryParse needs at least major.minor: "1.2" is accepted and "1" is
                // rejected.
                if (!Version.TryParse(parts[3], out version))
                {
                    return false;
                }
            }

            databaseName = parts[1];
            return true;
        }
    }
}
