using CyveTor.Db.Database;


namespace CyveTor.Db.DbConnectionProviders.MsSql;

/// <summary>
/// Provides scripts used to create or manage database.
/// </summary>
internal class MsSqlScripts
{
    /// <summary>
    /// Script used to create a ChangeLogChange table.
    /// </summary>
    public static readonly string CreateChangeLogChangeTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateChangeLogChangeTable.sql");

    /// <summary>
    /// Script used to create a ChangeLogContent table.
    /// </summary>
    public static readonly string CreateChangeLogContentTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateChangeLogContentTable.sql");

    /// <summary>
    /// This is loaded once, when the type is first used, from the embedded script resource.
    /// </summary>
    public static readonly string CreateEntitySourceMapTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateEntitySourceMapTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The script has no {TableName} placeholder
    /// substitution.
    /// </summary>
    public static readonly string CreateRegistryTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateRegistryTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The script is returned unchanged by the
    /// provider.
    /// </summary>
    public static readonly string CreateDocumentTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateDocumentTable.sql");
    /// <summary>
    /// This is loaded once from the embedded resource. The script is returned unchanged by the
    /// provider.
    /// </summary>
    public static readonly string CreateSequenceTable = ResourceHelper.GetStringResource("DbConnectionProviders.MsSql.Scripts.CreateSequenceTable.sql");
}
