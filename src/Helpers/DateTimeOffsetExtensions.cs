/*
 * Truncates a DateTimeOffset to whole seconds by rebuilding it from its parts, keeping its offset.
 */
namespace CyveTor.Db;

public static class DateTimeOffsetExtensions
{
    public static DateTimeOffset RemoveMilliseconds(this DateTimeOffset date)
    {
        return new DateTimeOffset(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, 0,
            date.Offset);
    }
}
