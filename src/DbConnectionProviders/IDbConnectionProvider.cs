/*
 * Supplies a connection string and opens database connections asynchronously with cancellation.
 */
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders;

public interface IDbConnectionProvider
{
    string ConnectionString { get; }
    Task<DbConnection> OpenAsync(CancellationToken cancellationToken);
}
