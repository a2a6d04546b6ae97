/*
 * Formats bytes as uppercase hexadecimal, two characters per byte, so {0x0A, 0xFF} becomes "0AFF".
 */
using System.Text;

namespace CyveTor.Db;

public static class ArrayExtensions
{
    public static string ToHexString(this byte[] bytes)
    {
        var stringBuilder = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            stringBuilder.Append(b.ToString("X2"));
        }

        return stringBuilder.ToString();
    }
}
