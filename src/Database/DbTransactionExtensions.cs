using System.Data;
using System.Data.Common;

namespace CyveTor.Db.Database;

/// <summary>
/// Provides extensions for database transactions.
/// </summary>
public static class DbTransactionExtensions
{
    /// <summary>
    /// Enumerates data by executing the given SQL command with the given transaction and returning the resulting rows.
    /// </summary>
    /// <param name="transaction">
    /// Transaction used to execute the command.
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
    public static IEnumerable<object[]> EnumerateValues(this DbTransaction transaction, string sql, params DbQueryParameter[] parameters)
    {
        // The command is created on the first MoveNext and disposed when enumeration finishes or
        // is disposed early.
        using var command = CreateCommand(transaction, sql, parameters);
        foreach (var row in command.EnumerateValues())
        {
            yield return row;
        }
    }

    /// <summary>
    /// Enumerates data by executing the given SQL command with the given transaction and returning the resulting rows.
    /// </summary>
    /// <param name="transaction">
    /// Transaction used to execute the command.
    /// </param>
    /// <param name="sql">
    /// SQL command to execute and enumerate results.
    /// </param>
    /// <param name="parameters">
    /// Value to be used as a parameter for the SQL command.
    /// </param>
    /// <returns>
    /// Resulting reader records.
    /// </returns>
    public static IEnumerable<IDataRecord> Enumerate(this DbTransaction transaction, string sql, params DbQueryParameter[] parameters)
    {
        using var command = CreateCommand(transaction, sql, parameters);
        // Each yielded record is the live reader and is valid only until the next row. Once
        // enumeration ends, the command is disposed.
        foreach (var row in command.Enumerate())
        {
            yield return row;
        }
    }

    /// <summary>
    /// Executes an SQL script with the given transaction.
    /// </summary>
    /// <param name="transaction">
    /// Transaction on which the script will be executed.
    /// </param>
    /// <param name="script">
    /// SQL script to be executed.
    /// </param>
    /// <param name="ignoreErrors">
    /// On true all script exceptions should be ignored.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token used to cancel the wait operation if needed.
    /// </param>
    /// <returns>
    /// Task object representing the asynchronous operation.
    /// </returns>
    public static async Task ExecuteScriptAsync(this DbTransaction transaction, string script, bool ignoreErrors, CancellationToken cancellationToken)
    {
        // Batches run one at a time within the same transaction.
        foreach (var command in ScriptHelper.GetScriptCommands(script))
        {
            try
            {
                await transaction.ExecuteNonQueryAsync(command, cancellationToken).ConfigureAwait(false);
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                if (!ignoreErrors)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Executes an SQL command asynchronously.
    /// </summary>
    /// <param name="transaction">
    /// Transaction used to execute the command.
    /// </param>
    /// <param name="sql">
    /// Query to execute.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token used to cancel the wait operation if needed.
    /// </param>
    /// <returns>
    /// Task object representing the asynchronous operation.
    /// </returns>
    public static Task<int> ExecuteNonQueryAsync(this DbTransaction transaction, string sql, CancellationToken cancellationToken)
    {
        // Passing null means no parameters, because CreateCommand skips a null array.
        return transaction.ExecuteNonQueryAsync(sql, null, cancellationToken);
    }

    /// <summary>
    /// Executes an SQL command asynchronously and retrieves the number of affected rows.
    /// </summary>
    /// <param name="transaction">
    /// Transaction used to execute the command.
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
    public static async Task<int> ExecuteNonQueryAsync(this DbTransaction transaction, string sql, DbQueryParameter[]? parameters, CancellationToken cancellationToken)
    {
        // The null-forgiving operator is used because the connection-level CreateCommand checks
        // for null before adding parameters.
        using var command = CreateCommand(transaction, sql, parameters!);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a command to be used within the context of the given transaction.
    /// </summary>
    /// <param name="transaction">
    /// Transaction on which the command will be executed.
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
    public static DbCommand CreateCommand(this DbTransaction transaction, string sql, params DbQueryParameter[] parameters)
    {
        // The transaction's Connection is assumed to be non-null. The command is created on that
        // connection, so it shares its timeout and parameter handling.
        var command = transaction.Connection!.CreateCommand(sql, parameters);
        // Assigning the transaction makes the command run inside it. SqlClient rejects commands on
        // a connection with a pending local transaction unless this is set.
        command.Transaction = transaction;
        return command;
    }

    public static DbQueryable AsQueryable(this DbTransaction transaction)
    {
        // The queryable uses the transaction's own connection, so both always match.
        return new DbQueryable(transaction.Connection!, transaction);
    }
}
