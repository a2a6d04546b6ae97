/*
 * Describes one database version: its name, version, details text, timestamp and update time. The
 * constructor rejects a null name, version or timestamp, but details may be null.
 * DatabaseRegistryEntry.CreateVersionRow builds these from registry entries.
 */
using System;

namespace CyveTor.Db.CoreDb
{
    public class DatabaseVersionRow
    {
        public DatabaseVersionRow(string name, Version version, string details, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (timestamp == null)
            {
                throw new ArgumentNullException(nameof(timestamp));
            }

            Name = name;
            Version = version;
            Details = details;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Name { get; }
        public Version Version { get; }
        public string Details { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }
    }
}
