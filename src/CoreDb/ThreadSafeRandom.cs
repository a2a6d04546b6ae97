/*
 * Wraps one Random instance behind a lock so that several threads can draw numbers from it. Each
 * overload forwards to the matching Random.Next call while holding that same lock.
 */
namespace CyveTor.Db.CoreDb;

public class ThreadSafeRandom
{
    private readonly Random _random = new Random();

    public int Next()
    {
        lock (_random)
        {
            return _random.Next();
        }
    }

    public int Next(int maxValue)
    {
        lock (_random)
        {
            return _random.Next(maxValue);
        }
    }

    public int Next(int minValue, int maxValue)
    {
        lock (_random)
        {
            return _random.Next(minValue, maxValue);
        }
    }
}
