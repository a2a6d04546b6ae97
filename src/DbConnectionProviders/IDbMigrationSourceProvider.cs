/*
 * Source side of a table migration. It lists tables, reads their columns, streams row values for
 * those columns within a transaction, and reports whether it supports transaction snapshots.
 */
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders;

public interface IDbMigrationSourceProvider : ITableListReader
{
    bool SupportsTransactionSnapshot();
    TableColumn[] ReadTableColumns(DbTransaction transaction, string tableName);
    IEnumerable<object[]> ReadTableValues(DbTransaction transaction, string tableName, TableColumn[] columns);
}
