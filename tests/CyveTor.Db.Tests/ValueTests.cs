/*
 * Unit tests for core value types that need no database. They cover content comparison of nested
 * values, serialization round trips of entity values and changes, and how ActivityTimeInterval
 * builds and validates intervals. RandomSequence parsing and ContentSequenceCalculator arithmetic
 * are checked too.
 */
using System.Collections.ObjectModel;
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Tests;

public class ValueTests
{
    [Fact]
    public void EntityValuesCompareNestedValuesByContent()
    {
        var nested = new Dictionary<string, object> { { "list", new object[] { 1, "a" } } };

        // Int 1 and long 1L compare equal, so numbers match by value; the next checks fail on a
        // nested string, on array length and on null against 0.
        Assert.True(EntityValues.ValuesEqual(nested, new Dictionary<string, object> { { "list", new object[] { 1L, "a" } } }));
        Assert.False(EntityValues.ValuesEqual(nested, new Dictionary<string, object> { { "list", new object[] { 1, "b" } } }));
        Assert.False(EntityValues.ValuesEqual(new object[] { 1 }, new object[] { 1, 2 }));
        Assert.False(EntityValues.ValuesEqual(null, 0));
    }

    [Fact]
    public void ValuesAndChangesSurviveSerialization()
    {
        var start = new DateTimeOffset(2026, 8, 1, 9, 0, 0, TimeSpan.FromHours(2));
        var interval = ActivityTimeInterval.CreateValidOrNull(start, start.AddMinutes(90))!;
        var values = new EntityValues(interval.CreateFieldValue()!, new KeyValuePair<string, object>("tags", new[] { "a", "b" }));
        // The change is turned into a delete before the round trip; the assertion after it still
        // expects the interval in its NewValues.
        var change = Change.CreateNew(new RandomSequence(4, 99), EntityTypes.Activity, 3, values).CreateDelete(new RandomSequence(5, 1));

        var read = ValueSerializer.Deserialize(ValueSerializer.Serialize(values));
        var readChange = new[] { ChangeDto.CreateFrom(change)! }.SerializeChanges().DeserializeChanges().Single().CreateChange();

        Assert.Equal(interval, read.GetActivityTimeInterval());
        Assert.Equal(["a", "b"], read.GetArray<string>("tags"));
        Assert.Equal((change.ChangeId, change.ChangeType, change.EntityType, change.EntityId, change.CreatedUtcTime),
            (readChange.ChangeId, readChange.ChangeType, readChange.EntityType, readChange.EntityId, readChange.CreatedUtcTime));
        Assert.Equal(interval, readChange.NewValues.GetActivityTimeInterval());
        // Empty values serialize to null, and null deserializes to the shared Empty instance.
        Assert.Null(ValueSerializer.Serialize(EntityValues.Empty));
        Assert.Same(EntityValues.Empty, ValueSerializer.Deserialize(null!));
    }

    [Fact]
    public void ActivityTimeIntervalTakesTheStartOffsetAndRefusesAnEndBeforeItsStart()
    {
        // The start carries 500 milliseconds, which the interval drops.
        var start = new DateTimeOffset(2026, 8, 1, 9, 0, 0, 500, TimeSpan.FromHours(2));

        var interval = ActivityTimeInterval.CreateValidOrNull(start, new DateTimeOffset(2026, 8, 1, 10, 0, 0, TimeSpan.Zero))!;

        // The expected end keeps the clock reading 10:00 but takes the start's +02:00 offset, so
        // the span from the truncated 09:00 start is one hour.
        Assert.Equal((start.AddMilliseconds(-500), new DateTimeOffset(2026, 8, 1, 10, 0, 0, TimeSpan.FromHours(2))), (interval.Start, interval.End));
        // One hour from 09:00 to 10:00 gives a duration of 3600 seconds.
        Assert.Equal(3600, ((ReadOnlyDictionary<string, object>)interval.CreateFieldValue().Value!)["duration"]);
        // An end one second before the start yields null; with no interval, GetOrNull returns null
        // while GetActivityTimeInterval throws.
        Assert.Null(ActivityTimeInterval.CreateValidOrNull(start, start.AddSeconds(-1)));
        Assert.Null(ActivityTimeInterval.GetOrNull(EntityValues.Empty));
        Assert.Throws<InvalidOperationException>(() => EntityValues.Empty.GetActivityTimeInterval());
    }

    [Fact]
    public void RandomSequenceParsesItsFormatAndRefusesOthers()
    {
        // The format is sequence, comma, random value.
        var sequence = RandomSequence.Parse("3,12345");

        Assert.Equal((3, 12345, "3,12345"), (sequence.Sequence, sequence.RandomValue, sequence.Format()));
        Assert.Null(RandomSequence.Parse(null!));
        // A missing part, a negative number or a non-number each throw, while null returns null.
        foreach (var invalid in new[] { "3", ",1", "3,", "-1,2", "3,-2", "x,1", "3,x" })
        {
            Assert.Throws<ArgumentException>(() => RandomSequence.Parse(invalid));
        }
    }

    [Fact]
    public void ContentSequenceCalculatorPlacesSequencesInContents()
    {
        var calculator = new ContentSequenceCalculator(3);

        // These expectations fit content i holding sequences 3i+1 to 3i+3: sequence 4 lies in
        // content 1, which spans 4 to 6.
        Assert.Equal((0, 1, 1, 4, 6), (calculator.GetContentIndexBySequence(3), calculator.GetContentIndexBySequence(4),
            calculator.GetFirstContentSequenceFromIndex(0), calculator.GetFirstContentSequenceFromIndex(1), calculator.GetLastContentSequenceFromIndex(1)));
        // The results fit the content's last sequence capped at the last committed one, but never
        // below the given sequence: 2 gives min(3,5)=3, 5 gives max(5,min(6,4))=5, and 4 gives
        // min(6,6)=6.
        Assert.Equal(3, calculator.GetLastContentSequence(2, lastCommitedSequence: 5));
        Assert.Equal(5, calculator.GetLastContentSequence(5, lastCommitedSequence: 4));
        Assert.Equal(6, calculator.GetLastContentSequence(4, lastCommitedSequence: 6));
    }
}
