using CyveTor.Db.Database;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;

namespace CyveTor.Db.DbConnectionProviders.Sqlite;

public static class SqliteConnectionExtensions
{
    public static async Task<SqliteConnection> OpenAsync(this SqliteConnection connection, string? password, bool checkPassword, CancellationToken cancellationToken)
    {
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(password))
        {
            var quotedPassword = await connection.QuoteAsync(password, cancellationToken).ConfigureAwait(false);
            await connection.ExecuteNonQueryAsync("PRAGMA key = " + quotedPassword, null, cancellationToken).ConfigureAwait(false);
        }

        // The dummy query forces the schema to be read, so a wrong key fails here rather than on
        // some later query.
        if (checkPassword)
        {
            await connection.ExecuteDummyQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        return connection;
    }

    public static Task ExecuteDummyQueryAsync(this SqliteConnection connection, CancellationToken cancellationToken)
    {
        // limit 0 returns no rows, yet the statement still has to read sqlite_master.
        return connection.ExecuteNonQueryAsync("select 1 from sqlite_master limit 0", null, cancellationToken);
    }

    public static async Task<string> QuoteAsync(this SqliteConnection connection, string value, CancellationToken cancellationToken)
    {
        // quote(@Value) turns a string into a single-quoted SQL literal, e.g. it's becomes
        // 'it''s'.
        return (await connection.ExecuteScalarAsync("select quote(@Value)", new[] { DbQueryParameter.Create("Value", value, ParameterDirection.Input) }, cancellationToken).ConfigureAwait(false)).AsString()!;
    }

    public static async Task InsertRowsAsync(this DbTransaction transaction, string tableName, TableColumn[] columns, object?[][] rows, CancellationToken cancellationToken)
    {
        // An empty row array returns before any command is built.
        if (!rows.Any())
        {
            return;
        }

        // Index 0 in the SQL and a count of 1 for the parameters both yield names like @Id0, so
        // the placeholders match the single parameter set; the command is built once and only its
        // values change per row.
        using (var command = CreateCommand(transaction, CreateInsertSql(tableName, columns, 0), CreateInsertCommandParameters(columns, 1)))
        {
            foreach (var row in rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    // Values are set by position, so each row must list its values in the same
                    // order as columns; null becomes DBNull.
                    command.Parameters[i].Value = row[i] ?? DBNull.Value;
                }
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static string? CreateInsertSql(string tableName, TableColumn[] columns, int index)
    {
        string columnNameList = string.Join(",", columns.Select(c => EscapeColumnName(c.Name)));
        // Each placeholder is @ plus the column name plus the index, e.g. column Name with index 0
        // gives @Name0.
        string columnValueList = string.Join(",", columns.Select(c => ("@" + c.Name) + index));
        return $"insert into {tableName}({columnNameList}) values ({columnValueList})";
    }

    private static DbQueryParameter[] CreateInsertCommandParameters(TableColumn[] columns, int count)
    {
        // For count 1 this makes one parameter per column, named column name plus 0; the
        // TableColumn passed as the initial value is replaced by row values in InsertRowsAsync.
        return Enumerable.Range(0, count).SelectMany(i => columns.Select(c => DbQueryParameter.Create(c.Name + i, c, c.DotNetType.GetDbType(), ParameterDirection.Input))).ToArray();
    }

    private static DbCommand CreateCommand(DbTransaction transaction, string? sql, DbQueryParameter[] parameters)
    {
        var command = CreateCommand(transaction.Connection!, sql, parameters.Select(p => Tuple.Create(p.Name, p.Value, p.Type)).ToArray());
        // The command must join the transaction, because Microsoft.Data.Sqlite rejects commands
        // without it while the connection has a pending transaction.
        command.Transaction = transaction;
        return command;
    }

    public static DbCommand CreateCommand(this DbConnection connection, string? sql, params Tuple<string, object?, DbType?>[]? parameters)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        if (parameters != null)
        {
            foreach (var p in parameters)
            {
                cmd.AddParameter(p.Item1, p.Item2, p.Item3, ParameterDirection.Input);
            }
        }
        return cmd;
    }

    public static void AddParameter(this IDbCommand command, string name, object? value, DbType? type, ParameterDirection direction = ParameterDirection.Input)
    {
        command.Parameters.Add(command.CreateParameter(name, value, type, direction));
    }

    public static IDbDataParameter CreateParameter(this IDbCommand command, string name, object? value, DbType? type, ParameterDirection direction = ParameterDirection.Input)
    {
        var param = command.CreateParameter();
        param.ParameterName = name;
        // ADO.NET treats a null Value as unset rather than as SQL NULL, hence DBNull.
        param.Value = value ?? DBNull.Value;
        param.Direction = direction;
        // When no type is given, the provider infers the DbType from the value.
        if (type.HasValue)
        {
            param.DbType = type.Value;
        }
        return param;
    }

    private static string? EscapeColumnName(string? columnName)
    {
        return columnName;
    }
}
