using System.Runtime.CompilerServices;
using NativeLibrary = System.Runtime.InteropServices.NativeLibrary;
using SQLitePCL;

namespace CyveTor.Db.DbConnectionProviders.Sqlite;

/// <summary>
/// Uses SQLCipher (Debian's libsqlcipher0) as the native SQLite library of Microsoft.Data.Sqlite,
/// so that databases can be keyed with PRAGMA key.
/// </summary>
internal sealed class SqlCipherProvider : IGetFunctionPointer
{
    private const string LibraryName = "libsqlcipher.so.0";

    /// <summary>
    /// NativeLibrary.Load throws if libsqlcipher.so.0 cannot be found. That happens during module
    /// initialisation, before any database is opened.
    /// </summary>
    private readonly IntPtr _library = NativeLibrary.Load(LibraryName);

    public IntPtr GetFunctionPointer(string name)
    {
        // Missing exports return IntPtr.Zero instead of throwing.
        return NativeLibrary.TryGetExport(_library, name, out var address) ? address : IntPtr.Zero;
    }

    /// <summary>
    /// Runs before any other code in this assembly, so SQLCipher is registered before the first
    /// SqliteConnection opens.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        SQLite3Provider_dynamic_cdecl.Setup(LibraryName, new SqlCipherProvider());
        raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
    }
}
