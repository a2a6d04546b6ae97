/*
 * Reads an assembly's embedded manifest resources as text, either by a short name prefixed with
 * the assembly's simple name or by full name; the Try methods return null when a resource is
 * missing, and the others throw.
 */
using System.Reflection;

namespace CyveTor.Db;

public static class ResourceHelper
{
    public static string GetStringResource(string name, Assembly? assembly = null)
    {
        // GetCallingAssembly here names the caller's assembly; passing it on explicitly keeps the
        // inner method from resolving this helper's own assembly instead.
        assembly = assembly ?? Assembly.GetCallingAssembly();

        // Example: assembly My.App with name "Sql.Init.sql" looks up "My.App.Sql.Init.sql".
        return GetStringResourceByFullName(assembly.GetName().Name + "." + name, assembly);
    }

    public static string GetStringResourceByFullName(string fullName, Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        var resource = TryGetStringResourceByFullName(fullName, assembly);
        if (resource == null)
        {
            throw new Exception($"Resource '{fullName}' not found in assembly '{assembly.FullName}'.");
        }

        return resource;
    }

    /// <returns>Returns null if the given resource does not exists.</returns>
    public static string? TryGetStringResource(string name, Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        return TryGetStringResourceByFullName(assembly.GetName().Name + "." + name, assembly);
    }

    public static string? TryGetStringResourceByFullName(string fullName, Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        using var resourceStream = assembly.GetManifestResourceStream(fullName);
        if (resourceStream == null)
        {
            return null;
        }

        // StreamReader detects a byte-order mark and otherwise reads UTF-8.
        using var resourceStreamReader = new StreamReader(resourceStream);

        return resourceStreamReader.ReadToEnd();
    }
}
