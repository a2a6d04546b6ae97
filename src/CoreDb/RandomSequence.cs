/*
 * Immutable position that pairs an incrementing sequence number with a random tag, so two
 * positions with the same number but different origins compare unequal. New values come from
 * CreateNew, NextMin, WithNewSequence or the Next extension. Format writes them as
 * "sequence,random" text and Parse reads that text back.
 */
namespace CyveTor.Db.CoreDb;

public class RandomSequence
{
    /// <summary>
    /// One locked generator is shared by every instance, so tags can be drawn from several threads.
    /// </summary>
    private static readonly ThreadSafeRandom _random = new ThreadSafeRandom();

    public static readonly RandomSequence Zero = new RandomSequence(0, 0);

    public int Sequence { get; }
    public int RandomValue { get; }

    /// <summary>
    /// The tag comes from Random.Next, so it is a non-negative int.
    /// </summary>
    internal RandomSequence(int sequence) : this(sequence, _random.Next())
    {
    }

    public RandomSequence(int sequence, int randomValue)
    {
        Sequence = sequence;
        RandomValue = randomValue;
    }

    public static RandomSequence CreateNew()
    {
        return new RandomSequence(1);
    }

    /// <summary>
    /// Keeps the next number but sets the tag to 0, the lowest tag Parse accepts; e.g. 5,123 gives
    /// 6,0.
    /// </summary>
    public RandomSequence NextMin()
    {
        var newSequence = Sequence + 1;
        return new RandomSequence(newSequence, 0);
    }

    /// <summary>
    /// Returns the same instance when the number is unchanged, so callers cannot rely on getting a
    /// new object.
    /// </summary>
    public RandomSequence WithNewSequence(int newSequence)
    {
        if (newSequence != Sequence)
        {
            return new RandomSequence(newSequence, RandomValue);
        }

        return this;
    }

    public bool IsEqualOrGreaterThan(RandomSequence other)
    {
        if (other == null)
        {
            throw new ArgumentNullException(nameof(other));
        }

        // A higher sequence wins whatever the tags are. With equal sequences only an identical tag
        // counts, so 3,7 against 3,9 is false both ways.
        return other.Sequence < Sequence || other.Equals(this);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as RandomSequence);
    }

    protected bool Equals(RandomSequence other)
    {
        return other != null && Sequence == other.Sequence && RandomValue == other.RandomValue;
    }

    public override int GetHashCode()
    {
        return (Sequence * 397) ^ RandomValue.GetHashCode();
    }

    public override string ToString()
    {
        return this.Format();
    }

    public string Format()
    {
        return Format(Sequence, RandomValue);
    }

    public static string Format(int sequence, int randomValue)
    {
        return $"{sequence},{randomValue}";
    }
    
    /// <summary>
    /// Returns null for null input and splits at the first comma. Each side must parse as a
    /// non-negative int, otherwise ArgumentException is thrown; e.g. "4,12" gives sequence 4 and
    /// tag 12.
    /// </summary>
    public static RandomSequence Parse(string value)
    {
        if (value == null)
        {
            return null;
        }

        var commaIndex = value.IndexOf(",", StringComparison.Ordinal);
        // A result below 1 covers both a missing comma (-1) and an empty sequence part.
        if (commaIndex < 1 || commaIndex == value.Length - 1)
        {
            throw new ArgumentException("Invalid value: " + value, nameof(value));
        }

        if (!int.TryParse(value.Substring(0, commaIndex), out var sequence) || sequence < 0)
        {
            throw new ArgumentException("Invalid value: " + value, nameof(value));
        }

        if (!int.TryParse(value.Substring(commaIndex + 1), out var randomValue) || randomValue < 0)
        {
            throw new ArgumentException("Invalid value: " + value, nameof(value));
        }

        return new RandomSequence(sequence, randomValue);
    }
}
