/*
 * Bulk-loads rows into a SQL Server table inside the caller's transaction: a DataTable is built
 * from the column list and then streamed to the server with SqlBulkCopy.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace CyveTor.Db.DbConnectionProviders.MsSql;

public static class MsSqlConnectionExtensions
{
    public static async Task InsertRowsUsingBulkCopyAsync(this SqlTransaction transaction, string tableName, TableColumn[] columns, object?[][] rows, CancellationToken cancellationToken)
    {
        // An empty row set returns before any server call.
        if (!rows.Any())
        {
            return;
        }

        var dataTable = new DataTable();
        foreach (var c in columns)
        {
            dataTable.Columns.Add(c.Name, c.DotNetType);
        }

        foreach (var row in rows)
        {
            // Values are matched to columns by position, so each row must follow the column order.
            dataTable.Rows.Add(row);
        }

        using var bulkCopy = new SqlBulkCopy(transaction.Connection, SqlBulkCopyOptions.Default, transaction);
        bulkCopy.DestinationTableName = tableName;
        await bulkCopy.WriteToServerAsync(dataTable, cancellationToken).ConfigureAwait(false);
    }
}
