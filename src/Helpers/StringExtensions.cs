/*
 * String helpers for trimming a suffix, case-insensitive ordinal comparison and splitting on any
 * newline style.
 */
namespace CyveTor.Db;

public static class StringExtensions
{
    public static string? RemoveEnd(this string? value, string end,
        StringComparison stringComparison = StringComparison.CurrentCulture)
    {
        if (value is null)
            return null;

        // Removes one occurrence only: "a.txt.txt" minus ".txt" gives "a.txt".
        return value.EndsWith(end, stringComparison) ? value.Substring(0, value.Length - end.Length) : value;
    }

    public static bool EqualsIgnoringCase(this string value, string? compareTo)
    {
        return string.Compare(value, compareTo, StringComparison.OrdinalIgnoreCase) == 0;
    }

    public static string[] SplitIntoLines(this string value,
        StringSplitOptions stringSplitOptions = StringSplitOptions.None)
    {
        // "\r\n" comes first so a Windows line break counts as one separator, not two that would
        // leave an empty line.
        return value.Split(new[] {"\r\n", "\r", "\n"}, stringSplitOptions);
    }
}
