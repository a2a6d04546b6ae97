/*
 * Bulk-loads rows into a PostgreSQL table with a text-format COPY FROM STDIN. It writes one
 * tab-separated, newline-ended line per row and converts each value to COPY text syntax.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace CyveTor.Db.DbConnectionProviders.PostgreSql;

public static class NpgsqlConnectionExtensions
{
    public static async Task InsertRowsUsingBulkCopyAsync(this NpgsqlConnection connection, string tableName, string[] columnNames, object?[][] rows, CancellationToken cancellationToken)
    {
        if (!rows.Any())
        {
            return;
        }

        var copyText = $"copy {tableName}({string.Join(",", columnNames)}) from stdin";

        using (var writer = connection.BeginTextImport(copyText))
        {
            foreach (var row in rows)
            {
                // Values are written in array order, so each row must follow the order of
                // columnNames.
                await writer.WriteAsync(string.Join("\t", row.Select(CreateTextValue)) + "\n").ConfigureAwait(false);
            }

            writer.Close();
        }
    }

    /// <summary>
    /// Backslashes are doubled first so that the escapes added afterwards are not doubled again;
    /// control characters then become backslash escapes, so a tab turns into the two characters \t.
    /// Byte arrays get \\x plus hex, which COPY unescapes to bytea hex input \x. Any other type
    /// throws.
    /// </summary>
    static string CreateTextValue(object? value)
    {
        // \N is the COPY null marker; both null and DBNull become it.
        if (value is null || value == DBNull.Value)
            return @"\N";
        else if (value is byte or short or int or long)
            return value.ToString()!;
        else if (value is DateTime d)
            return d.ToString("o");
        else if (value is string s)
            return

            s
            .Replace(@"\", @"\\")
            .Replace("\b", @"\b")
            .Replace("\f", @"\f")
            .Replace("\n", @"\n")
            .Replace("\r", @"\r")
            .Replace("\t", @"\t")
            .Replace("\v", @"\v");
        else if (value is bool b)
            return b ? "t" : "f";
        else if (value is byte[] bytes)
            return @"\\x" + bytes.ToHexString();
        else
            throw new InvalidOperationException($"Unsupported type: {value.GetType().Name}");
    }
}
