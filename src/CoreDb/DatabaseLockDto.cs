/*
 * Holds the process id and name read from a database lock entry.
 */
namespace CyveTor.Db.CoreDb
{
    public class DatabaseLockDto
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
    }
}
