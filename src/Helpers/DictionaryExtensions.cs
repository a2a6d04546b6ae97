/*
 * Dictionary helpers: one returns the value, or default(TValue) when the key is missing; the other
 * calls the factory only for missing keys and stores its result.
 */
namespace CyveTor.Db;

public static class DictionaryExtensions
{
    public static TValue? GetValueOrDefault<TKey, TValue>(
        this IDictionary<TKey, TValue> dictionary,
        TKey key)
    {
        dictionary.TryGetValue(key, out var value);

        return value;
    }

    public static TValue GetOrAdd<TKey, TValue>(
        this IDictionary<TKey, TValue> dictionary,
        TKey key,
        Func<TKey, TValue> create)
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = create(key);
            dictionary.Add(key, value);
        }

        return value;
    }
}
