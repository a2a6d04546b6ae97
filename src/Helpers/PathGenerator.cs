/*
 * Finds a file path that does not exist yet by inserting " (1)", " (2)" and so on before the
 * extension.
 */
namespace CyveTor.Db;

public class PathGenerator
{
    public static string GetNextFreeFilePath(string filePath, string nameSuffix)
    {
        // Example: ("report.txt", "_old") tries report_old.txt, then report_old (1).txt.
        return GetNextFreeFilePath(RemoveExtension(filePath) + nameSuffix + Path.GetExtension(filePath));
    }
    
    public static string GetNextFreeFilePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var number = 0;
        string curPath;
        do
        {
            number++;
            curPath = GeneratePathWithNumber(path, number);
        } while (File.Exists(curPath));

        return curPath;
    }

    public static string RemoveExtension(string path)
    {
        // GetExtension includes the dot and covers only the last extension, so "a.tar.gz" gives
        // "a.tar"; a path with no extension is left unchanged.
        return path.Remove(path.Length - Path.GetExtension(path).Length);
    }

    private static string GeneratePathWithNumber(string path, int number)
    {
        return $"{RemoveExtension(path)} ({number}){Path.GetExtension(path)}";
    }
}
