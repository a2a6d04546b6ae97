/*
 * Target side of a table migration. It produces a create-table script for each table kind, reads
 * columns, and inserts rows asynchronously in batches, with each row given as an object array.
 */
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders;

public interface IDbMigrationTargetProvider : ITableListReader
{
    /// <summary>
    /// Each script method takes the source table name and returns the script text. It also outputs,
    /// through targetTableName, the name the table will have on the target.
    /// </summary>
    string CreateChangeLogChangeTableScript(string tableName, out string targetTableName);
    string CreateChangeLogContentTableScript(string tableName, out string targetTableName);
    string CreateEntitySourceMapTableScript(string tableName, out string targetTableName);
    string CreateRegistryTableScript(string tableName, out string targetTableName);
    string CreateDocumentTableScript(string tableName, out string targetTableName);
    string CreateSequenceTableScript(string tableName, out string targetTableName);

    TableColumn[] ReadTableColumns(DbTransaction sourceTransaction, string tableName);
    Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object[][] rows, CancellationToken cancellationToken);
}
