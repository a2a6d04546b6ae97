using System.Data;
using System.Data.Common;
using Npgsql;

namespace CyveTor.Db.Database;

/// <summary>
/// Provides extensions for database connections.
/// </summary>
public static class DbConnectionExtensions
{
    /// <summary>
    /// Enumerates data by executing the given SQL command and returning the resulting rows.
    /// </summary>
    /// <param name="connection">
    /// Connection for which the data is enumerated.
    /// </param>
    /// <param name="sql">
    /// SQL command to execute and enumerate results.
    /// </param>
    /// <param name="parameters">
    /// Value to be used as a parameter for the SQL command.
    /// </param>
    /// <returns>
    /// Resulting rows.
    /// </returns>
    public static IEnumerable<object[]> EnumerateValues(this DbConnection connection, string sql, params DbQueryParameter[] parameters)
    {
        // This records whether this method opened the connection. Only a connection opened here is
        // closed afterwards, and one that was already open stays open.
        var close = false;
        // Because this is an iterator, the connection is opened on the first MoveNext, not when
        // the method is called.
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
            close = true;
        }

        try
        {
            using var command = CreateCommand(connection, sql, parameters);
            foreach (var row in command.EnumerateValues())
            {
                yield return row;
            }
        }
        finally
        {
            // This runs when enumeration completes, is disposed early, or throws. An enumerator
            // that is abandoned without disposal leaves the connection open.
            if (close)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Executes an SQL script asynchronously.
    /// </summary>
    /// <param name="connection">
    /// Connection used to execute the command.
    /// </param>
    /// <param name="script">
    /// Query to execute.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token used to cancel the wait operation if needed.
    /// </param>
    /// <returns>
    /// Task object representing the asynchronous operation.
    /// </returns>
    public static async Task ExecuteScriptAsync(this DbConnection connection, string script, CancellationToken cancellationToken)
    {
        // Each GO-separated batch runs as its own command, in order. A failing batch stops the
        // loop, and earlier batches stay executed because no transaction is used here.
        foreach (var command in ScriptHelper.GetScriptCommands(script))
        {
            using var c = CreateCommand(connection, command);
            await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Executes an SQL command asynchronously and retrieves the number of affected rows.
    /// </summary>
    /// <param name="connection">
    /// Connection used to execute the command.
    /// </param>
    /// <param name="sql">
    /// Query to execute.
    /// </param>
    /// <param name="parameters">
    /// Value to be used as a parameter for the SQL command.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token used to cancel the wait operation if needed.
    /// </param>
    /// <returns>
    /// Number of rows affected.
    /// </returns>
    public static async Task<int> ExecuteNonQueryAsync(this DbConnection connection, string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
    {
        using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Executes an SQL command asynchronously and retrieves first value of the returned result.
    /// </summary>
    /// <param name="connection">
    /// Connection used to execute the command.
    /// </param>
    /// <param name="sql">
    /// Query to execute.
    /// </param>
    /// <param name="parameters">
    /// Value to be used as a parameter for the SQL command.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token used to cancel the wait operation if needed.
    /// </param>
    /// <returns>
    /// First value of the executed command.
    /// </returns>
    public static async Task<object?> ExecuteScalarAsync(this DbConnection connection, string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
    {
        using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a command to be used within the context of the given database connection.
    /// </summary>
    /// <param name="connection">
    /// Connection on which the command will be executed.
    /// </param>
    /// <param name="sql">
    /// SQL command to be executed.
    /// </param>
    /// <param name="parameters">
    /// List of parameters to be used with the SQL command.
    /// </param>
    /// <returns>
    /// Command to be executed.
    /// </returns>
    public static DbCommand CreateCommand(this DbConnection connection, string sql, params DbQueryParameter[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Every command created here gets a 180-second (3-minute) timeout.
        command.CommandTimeout = 180;
        // A null array means no parameters; the transaction overload passes null.
        if (parameters != null)
        {
            foreach (var parameter in parameters)
            {
                command.AddParameter(parameter);
            }
        }
        return command;
    }

    public static DbQueryable AsQueryable(this DbConnection connection)
    {
        return new DbQueryable(connection, null);
    }
}

/// <summary>
/// This wraps a connection with an optional transaction. When a transaction is present, commands
/// run through it.
/// </summary>
public class DbQueryable
{
    private readonly DbConnection _connection;
    private readonly DbTransaction? _transaction;

    public DbQueryable(DbConnection connection, DbTransaction? transaction)
    {
        // The connection is required, but the transaction may be null.
        this._connection = connection ?? throw new ArgumentNullException(nameof(connection));
        this._transaction = transaction;
    }

    public IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters)
    {
        // A non-null transaction always returns a sequence, so the connection is used only when
        // there is no transaction.
        return _transaction?.EnumerateValues(sql, parameters) ?? _connection.EnumerateValues(sql, parameters);
    }
    
    public Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
    {
        // The connection is used only when _transaction is null, as in EnumerateValues.
        return (_transaction?.ExecuteNonQueryAsync(sql, parameters, cancellationToken)) ?? _connection.ExecuteNonQueryAsync(sql, parameters, cancellationToken);
    }
    
    public string EscapeName(string name)
    {
        // PostgreSQL identifiers are wrapped in double quotes; every other connection type gets
        // square brackets.
        if (_connection is NpgsqlConnection)
            return "\"" + name + "\"";
        else
            return "[" + name + "]";
    }
}
