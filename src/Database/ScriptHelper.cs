using System;
using System.Collections.Generic;
using System.Text;

namespace CyveTor.Db.Database;

/// <summary>
/// Provides methods for creating and executing SQL commands.
/// </summary>
public static class ScriptHelper
{
    /// <summary>
    /// Splits up an SQL script to individual SQL commands depending on the configured GO keywords.
    /// </summary>
    /// <param name="script">
    /// SQL script to be split up into individual SQL commands.
    /// </param>
    /// <returns>
    /// A sequence of SQL commands.
    /// </returns>
    public static IEnumerable<string> GetScriptCommands(string script)
    {
        var sb = new StringBuilder();

        // Empty lines are dropped before checking for GO.
        foreach (var line in script.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries))
        {
            // A line is a separator only when its trimmed text is exactly "go", in any case. Lines
            // such as "GO 5" or "go;" stay in the batch as SQL.
            if (string.Compare(line.Trim(), "go", StringComparison.OrdinalIgnoreCase) == 0)
            {
                var result = sb.ToString().Trim();
                // Consecutive GO lines, or a leading GO, produce no empty batches.
                if (result != string.Empty)
                {
                    yield return result;
                }

                sb.Length = 0;
            }
            else
            {
                sb.AppendLine(line);
            }
        }

        // This is the text after the last GO, or the whole script when there is no GO.
        var last = sb.ToString().Trim();
        if (last != string.Empty)
        {
            yield return last;
        }
    }
}
