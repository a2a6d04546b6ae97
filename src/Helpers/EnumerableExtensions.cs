/*
 * Extension methods over sequences: null-tolerant iteration, HashSet and dictionary builders,
 * concatenation, fixed-size batching, pairwise projection, cancellable enumeration and an
 * inclusive take-while. The iterator methods stream lazily, so their work, including some argument
 * checks, runs only when the result is enumerated, while the HashSet and dictionary builders
 * consume the source at once.
 */
using System.Collections.ObjectModel;

namespace CyveTor.Db;

public static class EnumerableExtensions
{
    /// <summary>
    /// A null source is treated as empty, but a null action always throws.
    /// </summary>
    public static void Each<TSource>(this IEnumerable<TSource>? source, Action<TSource> action)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        if (source is not null)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    /// <summary>
    /// Performs action against each elements of the sequence.
    /// </summary>
    public static void Each<TSource>(this IEnumerable<TSource> source, Action<TSource, int> action)
    {
        // The lambda captures this counter and bumps it after each call, giving indexes 0, 1, 2 in
        // source order; routing through the first Each keeps its null-source handling.
        var index = 0;
        source.Each(item => action(item, index++));
    }

    /// <summary>
    /// Creates a HashSet from an <see cref="T:System.Collections.Generic.IEnumerable`1" />.
    /// </summary>
    public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source)
    {
        return new HashSet<T>(source);
    }

    /// <summary>
    /// Creates a HashSet from an <see cref="T:System.Collections.Generic.IEnumerable`1" />.
    /// </summary>
    public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T> comparer)
    {
        return new HashSet<T>(source, comparer);
    }

    /// <summary>
    /// Creates a HashSet from an <see cref="T:System.Collections.Generic.IEnumerable`1" />.
    /// </summary>
    public static HashSet<TResult> ToHashSet<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, TResult> selector)
    {
        return new HashSet<TResult>(source.Select(selector));
    }

    /// <summary>
    /// Creates a HashSet from an <see cref="T:System.Collections.Generic.IEnumerable`1" />.
    /// </summary>
    public static HashSet<TResult> ToHashSet<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, TResult> selector,
        IEqualityComparer<TResult> comparer)
    {
        return new HashSet<TResult>(source.Select(selector), comparer);
    }

    public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source)
        where TKey : notnull
    {
        // Duplicate keys throw ArgumentException here rather than collapsing as they do in the
        // HashSet builders.
        return source.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source,
        IEqualityComparer<TKey> comparer)
        where TKey : notnull
    {
        return source.ToDictionary(kv => kv.Key, kv => kv.Value, comparer);
    }

    public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source)
        where TKey : notnull
    {
        // The result wraps a fresh Dictionary, so it does not follow later changes to the source.
        return new ReadOnlyDictionary<TKey, TValue>(source.ToDictionary());
    }

    public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source,
        IEqualityComparer<TKey> comparer)
        where TKey : notnull
    {
        return new ReadOnlyDictionary<TKey, TValue>(source.ToDictionary(comparer));
    }

    public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(
        this IEnumerable<T> source,
        Func<T, TKey> getKey,
        Func<T, TValue> getValue)
        where TKey : notnull
    {
        return source.Select(i => new KeyValuePair<TKey, TValue>(getKey(i), getValue(i))).ToReadOnlyDictionary();
    }

    public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(
        this IEnumerable<T> source,
        Func<T, TKey> getKey,
        Func<T, TValue> getValue,
        IEqualityComparer<TKey> comparer)
        where TKey : notnull
    {
        return source.Select(i => new KeyValuePair<TKey, TValue>(getKey(i), getValue(i))).ToReadOnlyDictionary(comparer);
    }

    /// <summary>
    /// Appends the given elements to the existing enumerable <paramref name="source"/>.
    /// </summary>
    public static IEnumerable<TSource> Append<TSource>(this IEnumerable<TSource> source, params TSource[] elements)
    {
        // Source order is kept and the elements follow it; with no elements the result yields just
        // the source items.
        return source.Concat(elements);
    }

    /// <summary>
    /// Arguments are checked here, outside the iterator, so a null source or a non-positive size
    /// throws at call time instead of at first enumeration.
    /// </summary>
    public static IEnumerable<TSource[]> Batch<TSource>(this IEnumerable<TSource> source, int batchSize)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (batchSize <= 0)
        {
            throw new ArgumentException("BatchSize should be greater than 0.", nameof(batchSize));
        }

        return PerformBatch(source, batchSize);
    }

    private static IEnumerable<TSource[]> PerformBatch<TSource>(IEnumerable<TSource> source, int batchSize)
    {
        // One list is reused across batches; ToArray copies each batch out before Clear, so
        // yielded arrays stay intact. Example: 7 items with size 3 yield arrays of 3, 3 and 1.
        var batch = new List<TSource>();

        foreach (var value in source)
        {
            batch.Add(value);
            if (batch.Count == batchSize)
            {
                yield return batch.ToArray();
                batch.Clear();
            }
        }

        // Emits the partial last batch; an empty source yields no batches at all.
        if (batch.Count > 0)
        {
            yield return batch.ToArray();
        }
    }

    /// <summary>
    /// Projects each element of a sequence into a new form by incorporating the previous element.
    /// </summary>
    public static IEnumerable<TResult> SelectWithPrevious<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, TSource, TResult> projection)
    {
        // At least two elements are needed to produce anything, and n elements give n-1 results.
        // Example: [1, 4, 9] with (a, b) => b - a gives [3, 5].
        using var iterator = source.GetEnumerator();

        if (!iterator.MoveNext())
            yield break;

        var previous = iterator.Current;

        while (iterator.MoveNext())
        {
            yield return projection(previous, iterator.Current);
            previous = iterator.Current;
        }
    }

    public static IEnumerable<T> Enumerate<T>(this IEnumerable<T> source, CancellationToken cancellationToken)
    {
        // Deferred like any iterator, so this first check runs on the first MoveNext, not when
        // Enumerate is called.
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var item in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
            // Checking again after the consumer resumes stops cancellation that happened during
            // the consumer's work before the source is advanced.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    public static IEnumerable<TSource> TakeWhileIncluding<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
    {
        // These checks sit inside the iterator, so they fire on first enumeration, unlike Batch.
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (predicate is null) throw new ArgumentNullException(nameof(predicate));

        foreach (var item in source)
        {
            // The item is yielded before the predicate runs, so the first failing item is
            // included. Example: [1, 2, 5, 3] with x < 4 gives [1, 2, 5].
            yield return item;

            if (!predicate(item))
                break;
        }
    }

    /// <summary>
    /// Appends the given elements to the existing enumerable <paramref name="source" />.
    /// </summary>
    public static IEnumerable<TSource> AppendItem<TSource>(this IEnumerable<TSource> source, params TSource[] elements)
    {
        // Same behavior as Append under another name.
        return source.Concat(elements);
    }
}
