/*
 * Generic key/value holder whose two properties are set once by the constructor.
 */
namespace CyveTor.Db.CoreDb
{
    public class KeyValuePairDto<TKey, TValue>
    {
        public KeyValuePairDto(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }
}
