/*
 * Turns an action into an IDisposable; each Dispose call runs it, and Empty does nothing.
 */
namespace CyveTor.Db;

public class Disposable : IDisposable
{
    private readonly Action _dispose;

    public Disposable(Action dispose) => _dispose = dispose;

    public void Dispose() => _dispose();

    public static readonly Disposable Empty = new(() => { });
}
