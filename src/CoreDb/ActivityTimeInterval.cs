/*
 * Holds a time span between two timestamps that share one offset, keeping Start and End after
 * RemoveMilliseconds and the original wall-clock parts in StartLocal and EndLocal. It is written
 * into an entity value map under one field as a start plus a whole-second duration, and GetOrNull
 * rebuilds it from that map. CreateValidOrNull aligns differing offsets and rejects reversed
 * spans. Equality and hashing use only Start and End.
 */
using System.Collections.ObjectModel;

namespace CyveTor.Db.CoreDb;

public class ActivityTimeInterval
{
    public static readonly string FieldName = "timeInterval";
    public DateTimeOffset Start { get; }
    public DateTimeOffset End { get; }
    public DateTime StartLocal { get; }
    public DateTime EndLocal { get; }
    public TimeSpan Offset { get; }

    public KeyValuePair<string, object?> CreateFieldValue()
    {
        // Convert.ToInt32 rounds the double to the nearest whole number, with halves going to the
        // even one, so a span of 90.6 seconds is stored as 91.
        var value = new ReadOnlyDictionary<string, object>(new Dictionary<string, object>()
        {
            { "start", Start },
            { "duration", Convert.ToInt32((End - Start).TotalSeconds) }
        });

        return new KeyValuePair<string, object?>(FieldName, value);
    }

    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
    {
        if (start.Offset != end.Offset)
        {
            // This relabels end's wall-clock fields with start's offset rather than converting the
            // instant. For example, start 10:00 +02:00 and end 11:00 +00:00 become a one-hour span
            // ending 11:00 +02:00. Ticks below a millisecond are dropped.
            end = new DateTimeOffset(
                end.Year,
                end.Month,
                end.Day,
                end.Hour,
                end.Minute,
                end.Second,
                end.Millisecond,
                start.Offset);
        }

        // A reversed span returns null here instead of reaching the constructor's exception.
        if (start > end)
            return null;

        return new ActivityTimeInterval(start, end);
    }

    private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
    {
        if (start > end)
            throw new ArgumentException($"End cannot be before start. Start is '{start}', end is '{end}'.");

        if (start.Offset != end.Offset)
            throw new ArgumentException($"Start and end offsets must be same. Start is '{start}', end is '{end}'.");

        Start = start.RemoveMilliseconds();
        // The local parts come from the arguments as given, before milliseconds are removed from
        // Start and End.
        StartLocal = start.DateTime;
        End = end.RemoveMilliseconds();
        EndLocal = end.DateTime;
        Offset = start.Offset;
    }

    public static ActivityTimeInterval Get(EntityValues entityValues)
    {
        var value = GetOrNull(entityValues);

        if (value == null)
            throw new InvalidOperationException("Entity values do not contain time interval.");

        return value;
    }

    public static ActivityTimeInterval? GetOrNull(EntityValues entityValues)
    {
        var attributesDictionary = entityValues.GetValueOrDefault<IDictionary<string, object>>(FieldName);
        if (attributesDictionary == null)
            return null;

        var attributesValueInterval = new EntityValues(attributesDictionary);
        var start = attributesValueInterval.GetValue<DateTimeOffset>("start");
        var duration = attributesValueInterval.GetValue<int>("duration");

        // The rebuilt end carries start's offset, so the constructor's offset check passes. A
        // negative stored duration makes the constructor throw.
        return new ActivityTimeInterval(start, start.AddSeconds(duration));
    }

    public bool LocalTimesIntersectWith(ActivityTimeInterval interval)
    {
        // Compares wall-clock times and ignores offsets. The comparisons are strict, so a span
        // ending at 10:00 does not intersect one starting at 10:00.
        return EndLocal > interval.StartLocal && StartLocal < interval.EndLocal;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ActivityTimeInterval);
    }

    protected bool Equals(ActivityTimeInterval? other)
    {
        // DateTimeOffset equality compares UTC instants, so intervals with different offsets but
        // the same instants are equal.
        return other != null && Start.Equals(other.Start) && End.Equals(other.End);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = Start.GetHashCode();
            // The multiply-and-xor wraps silently inside unchecked instead of throwing on
            // overflow.
            hashCode = (hashCode * 397) ^ End.GetHashCode();
            return hashCode;
        }
    }
}
