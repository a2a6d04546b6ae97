using System.Data;
using System.Data.Common;

namespace CyveTor.Db.Database;

/// <summary>
/// Provides extensions for database commands.
/// </summary>
public static class DbCommandExtensions
{
    /// <summary>
    /// Enumerates data by executing the given command and returning the resulting rows.
    /// </summary>
    /// <param name="command">
    /// Command to execute and enumerate results.
    /// </param>
    /// <returns>
    /// Resulting rows.
    /// </returns>
    public static IEnumerable<object[]> EnumerateValues(this IDbCommand command)
    {
        // The reader is opened only when enumeration starts, not when this method is called,
        // because this is an iterator. It is disposed when enumeration ends or the enumerator is
        // disposed.
        using (var reader = command.ExecuteReader())
        {
            // This stays true only if enumeration stops while the reader is still on a row, either
            // because the caller stopped early or because an exception was thrown. Once Read
            // returns false, a fully read result is never cancelled.
            var rowExists = false;
            try
            {
                while (true)
                {
                    rowExists = reader.Read();
                    if (rowExists == false)
                    {
                        break;
                    }

                    // A new array is allocated for each row, so callers can keep earlier rows
                    // after the reader moves on.
                    var buffer = new object[reader.FieldCount];
                    reader.GetValues(buffer);
                    yield return buffer;
                }
            }
            finally
            {
                // HACK: Sometimes an exception is thrown on the "using (var reader = command.ExecuteReader())" line that
                // must be cancelled so we don't hang forever upon connection disposal waiting for the operation to end.
                if (rowExists)
                {
                    CancelCommand(command);
                }
            }
        }
    }

    /// <summary>
    /// Enumerates data by executing the given command and returning the resulting rows.
    /// </summary>
    /// <param name="command">
    /// Command to execute and enumerate results.
    /// </param>
    /// <returns>
    /// Resulting reader rows.
    /// </returns>
    public static IEnumerable<IDataRecord> Enumerate(this IDbCommand command)
    {
        using (var reader = command.ExecuteReader())
        {
            var rowExists = false;
            try
            {
                while (true)
                {
                    rowExists = reader.Read();
                    if (rowExists == false)
                    {
                        break;
                    }

                    // The same reader instance is yielded for every row. Its values change on the
                    // next Read, so callers must copy anything they need before advancing.
                    yield return reader;
                }
            }
            finally
            {
                // HACK: Sometimes an exception is thrown on the "using (var reader = command.ExecuteReader())" line that
                // must be cancelled so we don't hang forever upon connection disposal waiting for the operation to end.
                if (rowExists)
                {
                    CancelCommand(command);
                }
            }
        }
    }

    private static void CancelCommand(IDbCommand command)
    {
        // The type name is compared as a string, so only a class named exactly SqlCommand is
        // cancelled. Commands from other providers are left alone.
        if (command.GetType().Name != "SqlCommand")
        {
            return;
        }
        
        // HACK: Without this line the operation will hang after trying to close connection without outstanding command
        // operations.
        command.Cancel();
    }

    /// <summary>
    /// Adds a parameter to the command.
    /// </summary>
    /// <param name="command">
    /// The command used to create the parameter.
    /// </param>
    /// <param name="queryParameter">
    /// The query parameter to create.
    /// </param>
    public static void AddParameter(this DbCommand command, DbQueryParameter queryParameter)
    {
        command.Parameters.Add(command.CreateParameter(queryParameter));
    }

    /// <summary>
    /// Creates a parameter to be used with a command.
    /// </summary>
    /// <param name="command">
    /// The command used to create the parameter.
    /// </param>
    /// <param name="queryParameter">
    /// The query parameter to create.
    /// </param>
    public static IDbDataParameter CreateParameter(this DbCommand command, DbQueryParameter queryParameter)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = queryParameter.Name;
        // A null value is replaced with DBNull.Value, which ADO.NET uses to send SQL NULL.
        parameter.Value = queryParameter.Value ?? DBNull.Value;
        parameter.Direction = queryParameter.Direction;
        // The DbType is set only when it is known. Otherwise the provider infers it from the
        // value.
        if (queryParameter.Type is not null)
        {
            parameter.DbType = queryParameter.Type.Value;
        }
        return parameter;
    }
}
